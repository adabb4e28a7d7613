using System;
using System.Globalization;
using DaltaNia.Services.Core.Transport;

namespace DaltaNia.Services.LogicService
{
    internal static class MServiceExtensions
    {
        /// <summary>
        /// 检查初始化是否已成功完成.
        /// </summary>
        /// <param name="transport"><see cref="MTransport"/> 实例对象.</param>
        /// <returns>初始化成功返回 <c>true</c>，否则返回 <c>false</c>.</returns>
        public static bool TryAddTokenParameter(this MTransport transport)
        {
            if (!ApplicationManager2.SetupCompletedSuccessfully)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 尝试添加缺省参数(timestamp)到 Http 请求参数.
        /// </summary>
        /// <param name="transport"><see cref="MTransport"/> 实例对象.</param>
        /// <returns>处理完成返回 <c>true</c>，否则返回 <c>false</c>.</returns>
        public static bool TryAddDefaultParameters(this MTransport transport)
        {
            // Milliseconds since the Unix epoch in UTC, e.g. one second after the epoch gives
            // "1000". The invariant culture keeps the digits free of culture-specific formatting.
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            transport.Parameters.Add("timestamp", stamp.ToString(CultureInfo.InvariantCulture)); // 时间戳(毫秒)
            return true;
        }

        /// <summary>
        /// 尝试添加数字签名到 Http 请求 Parameters.
        /// </summary>
        /// <param name="transport"><see cref="MTransport"/> 实例对象.</param>
        /// <returns><c>true</c> / <c>false</c>.</returns>
        public static bool TryAddSignParameter(this MTransport transport)
        {
            // Sign() runs at this moment, so call this after every other parameter has been added.
            transport.Parameters.Add("signature", transport.Sign());
            return true;
        }

        /// <summary>
        /// 尝试添加 Authorization Bearer 到 Http 请求 Headers.
        /// </summary>
        /// <param name="transport"><see cref="MTransport"/> 实例对象.</param>
        /// <returns>处理完成返回 <c>true</c>，否则返回 <c>false</c>.</returns>
        public static bool TryAddAuthorization(this MTransport transport)
        {
            // With no access token this yields "Bearer " followed by nothing.
            string authorization = "Bearer " + ApplicationManager2.AccessToken?.Token;
            // The header is stored on the service, not the transport, so it stays set for other
            // transports of the same service. A value already present is overwritten.
            if (transport.Service.AdditionalHeaders.ContainsKey("Authorization"))
            {
                transport.Service.AdditionalHeaders["Authorization"] = authorization;
            }
            else
            {
                transport.Service.AdditionalHeaders.Add("Authorization", authorization);
            }
            return true;
        }
    }
}

/*
 * Hashes text as UTF-8 with MD5 and gives 32 lowercase hex digits without dashes. Null hashes the
 * same as the empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DaltaNia.Common
{
    internal static class SecurityHelper
    {
        /// <summary>
        /// 字符串的 MD5 值 (小写十六进制)
        /// </summary>
        public static string Md5Hash(string value)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}

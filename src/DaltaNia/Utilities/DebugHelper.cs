/*
 * Formats debug and error text and passes it to ExceptionHelper.WriteAsync. ShowError joins its
 * parts with commas, ShowDebug passes text through, and ShowLogBase appends a local timestamp plus
 * OS and SDK version lines.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace DaltaNia.Utilities
{
    internal class DebugHelper
    {
        /// <summary>
        /// 打印调试
        /// </summary>
        /// <param name="description">调试内容</param>
        internal static async Task ShowDebug(string description)
        {
            await ShowLogBase(description);
        }

        /// <summary>
        /// 打印错误
        /// </summary>
        /// <param name="description">错误详情</param>
        /// <param name="arrPara">附加文本</param>
        internal static async Task ShowError(string description, params string[] arrPara)
        {
            var str = new StringBuilder();
            str.Append(description);
            // For example, ShowError("a", "b", "c") logs "a,b,c"; with no extra parts, the
            // description is logged alone.
            foreach (var item in arrPara)
            {
                str.Append(",");
                str.Append(item);
            }

            await ShowDebug(str.ToString());
        }


        /// <summary>
        /// 日志处理
        /// </summary>
        /// <param name="description">日志详情</param>
        internal static async Task ShowLogBase(string description)
        {
            var log = new StringBuilder();
            // A null description is logged as an empty first line.
            log.Append(description ?? "");
            log.Append(Environment.NewLine);
            log.Append(
                $"【写入日志时间】: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}");
            log.Append(Environment.NewLine);
            // If reading either version throws, an unknown-version line is appended in place of
            // the remaining lines, so the entry is still written.
            try
            {
                log.Append("【系统版本】: " + DeviceInfo.Info.OsVersion);
                log.Append(Environment.NewLine);
                log.Append("【SDK版本】: " + DeviceInfo.Info.SdkVersion);
                log.Append(Environment.NewLine);
            }
            catch
            {
                log.Append("【系统版本】: 未知");
                log.Append(Environment.NewLine);
            }
            await ExceptionHelper.WriteAsync(log.ToString());
            await Task.Delay(1);
        }
    }
}

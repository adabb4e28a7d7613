/*
 * Builds plain-text error reports and appends them to one log file, MGLog.txt, in the app's local
 * folder. Every ShowError overload ends in ShowErrorBase. That method adds a local timestamp and
 * the OS and SDK versions, plus the type, message and stack trace when an exception is given, then
 * passes the text to WriteAsync. ReadAsync returns the whole log and ResetAsync deletes it; the
 * next write creates the file again. The file operations catch their own errors instead of passing
 * them to callers.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;

namespace DaltaNia.Utilities
{
    class ExceptionHelper
    {
        /// <summary>
        /// 记录错误信息
        /// </summary>
        internal static async Task ShowError(string description)
        {
            await ShowErrorBase(description, null);
        }
        /// <summary>
        /// 记录错误信息
        /// </summary>
        internal static async Task ShowError(string description, Exception ex, params string[] arrPara)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(description);
            // Extra parts are joined after the description with commas, so "load" with "a" and "b"
            // becomes "load,a,b"; with no extra parts the description passes on unchanged.
            foreach (string item in arrPara)
            {
                sb.Append(",");
                sb.Append(item);
            }
            await ShowError(sb.ToString(), ex);
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        internal static async Task ShowError(string description, Exception ex)
        {
            await ShowErrorBase(description, ex);
        }


        /// <summary>
        /// 记录异常信息到日志
        /// </summary>
        internal static async Task ShowErrorBase(string description, Exception ex)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A null description becomes an empty first line instead of failing.
            sb.Append(description ?? "");
            sb.Append(Environment.NewLine);
            sb.Append($"【异常时间】: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.Append(Environment.NewLine);
            // The version lookup is guarded so that a failure there still lets the report be
            // written, with the system version marked as unknown.
            try
            {
                sb.Append("【系统版本】: " + DeviceInfo.Info.OsVersion);
                sb.Append(Environment.NewLine);
                sb.Append("【SDK版本】: " + DeviceInfo.Info.SdkVersion);
                sb.Append(Environment.NewLine);
            }
            catch
            {
                sb.Append("【系统版本】: 未知");
                sb.Append(Environment.NewLine);
            }
            if (ex != null)
            {
                sb.Append($"【异常类型】: {ex.GetType()}");
                sb.Append(Environment.NewLine);
                sb.Append("【异常信息】: " + ex.Message);
                sb.Append(Environment.NewLine);
                sb.Append("【异常堆栈】: " + ex.StackTrace);
                sb.Append(Environment.NewLine);
            }
            // The report already ends in a newline and WriteAsync adds another, so entries in the
            // file are separated by a blank line.
            await WriteAsync(sb.ToString());
            await Task.Delay(1);
        }


        /// <summary>
        /// 写入异常日志
        /// </summary>
        internal static async Task WriteAsync(string value)
        {
            try
            {
                // OpenIfExists creates the log on first use and otherwise keeps what is there, so
                // each call appends to earlier entries.
                StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync("MGLog.txt", CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(file, value + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 读取异常日志
        /// </summary>
        internal static async Task<string> ReadAsync()
        {
            try
            {
                // A missing log makes GetFileAsync throw; the catch turns that, and any read
                // failure, into an empty string.
                StorageFile file = await ApplicationData.Current.LocalFolder.GetFileAsync("MGLog.txt");
                if (file != null)
                {
                    return await FileIO.ReadTextAsync(file);
                }
                else
                {
                    return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 重置异常日志
        /// </summary>
        internal static async Task ResetAsync()
        {
            try
            {
                // If there is no log, the lookup throws and the catch leaves things as they are.
                StorageFile file = await ApplicationData.Current.LocalFolder.GetFileAsync("MGLog.txt");
                if (file != null)
                {
                    await file.DeleteAsync();
                }
            }
            catch
            {
            }
        }
    }
}

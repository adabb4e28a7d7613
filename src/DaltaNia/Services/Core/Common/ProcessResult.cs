/*
 * Agile WinRT result class that reports an operation's error code, with helpers that turn service
 * response wrappers into results.
 */
using DaltaNia.Services.Core.Transport;
using Windows.Foundation.Metadata;

namespace DaltaNia.Services.Core.Common
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(16777216u)]
    [Activatable(16777216u)]
    [Static(typeof(IAsyncProcessResultStatic), 16777216u)]

    public sealed partial class ProcessResult : IAsyncProcessResultClass
    {
        private static ProcessResult _defaultResult;

        /// <summary>
        /// Success depends only on ErrorCode being 0.
        /// </summary>
        public bool ReturnValue => (this.ErrorCode == 0);
        /// <summary>
        /// Created on first access and shared afterward, carrying the Unknown error code.
        /// </summary>
        public static ProcessResult DefaultResult => _defaultResult ??= new ProcessResult { ErrorCode = (int)ErrorHandler.ErrorCode.Unknown };
        internal static ProcessResult FromMResult<T>(MResult<T> res)
            where T : new()
        {
            // Maps Success true to code 0 and false to 1, and passes Data through as Tag.
            return new ProcessResult { ErrorCode = res.Success ? 0 : 1, Tag = res.Data };
        }
        internal static ProcessResult FromMResult(MResultBase res)
        {
            return new ProcessResult { ErrorCode = res.Success ? 0 : 1 };
        }
    }
}

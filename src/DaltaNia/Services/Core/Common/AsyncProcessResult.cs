/*
 * Declares a result type that exposes a static DefaultResult, plus an internal enum whose four
 * states run from Start to Success or Failed.
 */
namespace DaltaNia.Services.Core.Common
{
    using Windows.Foundation.Metadata;

    public sealed class AsyncProcessResult
    {
        public AsyncProcessResult(){}
        public static AsyncProcessResult DefaultResult { get; }
    }

    internal enum AsyncProcessState
    {
        Start,
        Processing,
        Success,
        Failed,
    }
}

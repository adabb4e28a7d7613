/*
 * Adds error details and a free Tag object to the partial ProcessResult. It also declares two
 * interfaces: one mirrors a result's members, including ReturnValue, and the other supplies a
 * default result.
 */
using System;

namespace DaltaNia.Services.Core.Common
{
    public sealed partial class ProcessResult
    {
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public Exception InnerException { get; set; }

        public object Tag { get; set; }
    }

    public interface IAsyncProcessResultClass
    {
        bool ReturnValue { get; }
        int ErrorCode { get; set; }
        string ErrorMessage { get; set; }
        Exception InnerException { get; set; }
        object Tag { get; set; }
    }

    public interface IAsyncProcessResultStatic
    {
        ProcessResult DefaultResult { get; }
    }
}

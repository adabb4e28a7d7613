/*
 * Event data that carries the ProcessResult of a completed asynchronous operation.
 */
using System;

namespace DaltaNia.Services.Core.Common
{
    internal class AsyncEventArgs : EventArgs
    {
        public AsyncEventArgs(ProcessResult result)
        {
            Result = result;
        }

        public ProcessResult Result { get; set; }
    }
}

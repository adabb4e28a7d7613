/*
 * Base for objects that track an asynchronous operation's host and its outcome state.
 */
namespace DaltaNia.Services.Core.Common
{
    internal abstract class AsyncObject
    {
        protected AsyncObject()
        {
        }

        public AsyncProcessState ProcessState { get; set; }

        public string Host { get; set; }

        internal void OnProcessCompleted(AsyncEventArgs args)
        {
            // A zero ErrorCode, read through ReturnValue, gives Success, and any other code gives
            // Failed.
            ProcessState = args.Result.ReturnValue ? AsyncProcessState.Success : AsyncProcessState.Failed;
        }
    }
}

/*
 * Passes a string request from a caller to whatever handler subscribes to MessageExchange, and
 * blocks until that handler completes the supplied Deferral. MgExchange waits on
 * InvokeMessageExchange, which raises the event with a new args object. It then awaits a
 * TaskCompletionSource that completing the Deferral resolves, and returns the Result the handler
 * set. With no subscriber, the reply is an empty string.
 */
using System;
using Windows.Foundation;
using System.Threading.Tasks;

namespace DaltaNia.Bridge
{
    internal sealed class AdHostBridgeExchangeArgs : IAdHostBridgeExchangeArgsClass
    {
        public string Method { get; set; }
        public string Param { get; set; }
        public Deferral Deferral { get; set; }
        public string Result { get; set; }
    }

    internal sealed class AdHostBridge : IAdHostBridgeClass
    {
        public event System.EventHandler<AdHostBridgeExchangeArgs> MessageExchange;

        public string MgExchange(string method, string param)
        {
            Task<string> task = InvokeMessageExchange(method, param);
            // If no handler ever completes the Deferral, the calling thread waits here
            // indefinitely.
            task.Wait();
            return task.Result;
        }
        public string MgExchange(string method)
        {
            // A call without a parameter reaches handlers with Param set to an empty string.
            return MgExchange(method, string.Empty);
        }
        private async Task<string> InvokeMessageExchange(string method, string param)
        {
            string result = string.Empty;

            if (MessageExchange == null)
                return result;

            var tcs = new TaskCompletionSource<string>();

            using (Deferral deferral = new Deferral(() => tcs.SetResult(string.Empty)))
            {
                var arguments = new AdHostBridgeExchangeArgs();
                arguments.Method = method;
                arguments.Param = param;
                arguments.Deferral = deferral;

                MessageExchange.Invoke(this, arguments);

                // Result is read only after the Deferral completes, so a handler may set it
                // asynchronously before completing.
                await tcs.Task;

                result = arguments.Result;

                return result;
            }
        }
    }

    [Windows.Foundation.Metadata.Guid(68799811u, 52255, 23329, 64, 216, 120, 41, 168, 186, 233, 255)]
    [Windows.Foundation.Metadata.Version(16777216u)]
    internal interface IAdHostBridgeClass
    {
        string MgExchange(string method);
        string MgExchange(string method, string param);
    }

    internal interface IAdHostBridgeExchangeArgsClass
    {
        string Method { get; set; }
        string Param { get; set; }
        Deferral Deferral { get; set; }
        string Result { get; set; }
    }
}

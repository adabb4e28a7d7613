/*
 * Runs an action on the main view's UI thread, calling it directly when the caller already has
 * thread access and otherwise queuing it at normal priority through the dispatcher.
 */
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;

namespace DaltaNia.Utilities
{
    static class DispatcherHelper
    {
        /// <summary>
        /// Async void, so callers cannot await it or observe when the action runs, and exceptions
        /// from the action are not returned to the caller.
        /// </summary>
        public static async void SafeInvoke(Action action)
        {
            //NOTE 安全调用 UI 线程避免已断开连接
            var dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            if (dispatcher.HasThreadAccess)
            {
                action();
            }
            else
            {
                await dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    action();
                });
            }
        }

        /// <summary>
        /// Same logic, but the returned task completes only after the action has run.
        /// </summary>
        public static async Task SafeInvokeAsync(Action action)
        {
            //NOTE 安全调用 UI 线程避免已断开连接
            var dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
            if (dispatcher.HasThreadAccess)
            {
                action();
            }
            else
            {
                await dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    action();
                });
            }
        }
    }
}

// Stand-in for the Windows Runtime core window and view APIs: Windows.UI.Core,
// Windows.ApplicationModel.Core, Windows.Graphics.Display, Windows.UI.ViewManagement and
// Windows.UI.Popups. There is one window, always visible, the size of Window.Current; its
// dispatcher runs work inline; a message dialog is written to standard output and stays open
// until MessageDialog.Answer answers it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority
    {
        Idle = -2,
        Low = -1,
        Normal = 0,
        High = 1,
    }

    /// <summary>Every thread counts as the window's thread: work runs at once, on the caller's thread.</summary>
    public sealed class CoreDispatcher
    {
        internal CoreDispatcher()
        {
        }

        public bool HasThreadAccess => true;

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            try
            {
                agileCallback();
                return Task.CompletedTask.AsAsyncAction();
            }
            catch (Exception e)
            {
                // The callback's exception ends up in the returned action in this stub; in Windows
                // it is raised on the window's thread and is not passed to the action.
                return Task.FromException(e).AsAsyncAction();
            }
        }
    }

    public enum CoreWindowActivationState
    {
        CodeActivated = 0,
        Deactivated = 1,
        PointerActivated = 2,
    }

    public sealed class WindowActivatedEventArgs
    {
        internal WindowActivatedEventArgs(CoreWindowActivationState state) => WindowActivationState = state;

        public CoreWindowActivationState WindowActivationState { get; }
    }

    public sealed class VisibilityChangedEventArgs
    {
    }

    /// <summary>The application's one window.</summary>
    public sealed class CoreWindow
    {
        private static readonly CoreWindow Instance = new CoreWindow();

        private CoreWindow()
        {
        }

        public static CoreWindow GetForCurrentThread() => Instance;

        public bool Visible => true;

        public Rect Bounds => Windows.UI.Xaml.Window.Current.Bounds;

        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();

        public event TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;
        /// <summary>
        /// This stub never raises this event; Windows raises it when the window is hidden or shown
        /// again.
        /// </summary>
        public event TypedEventHandler<CoreWindow, VisibilityChangedEventArgs> VisibilityChanged;

        /// <summary>Stand-in extra: the player switches to the window, or away from it, and Activated is raised.</summary>
        public void Activate(CoreWindowActivationState state) => Activated?.Invoke(this, new WindowActivatedEventArgs(state));
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        internal CoreApplicationView()
        {
        }

        public CoreWindow CoreWindow => CoreWindow.GetForCurrentThread();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations
    {
        None = 0,
        Landscape = 1,
        Portrait = 2,
        LandscapeFlipped = 4,
        PortraitFlipped = 8,
    }

    /// <summary>A landscape display at 100% scale.</summary>
    public sealed class DisplayInformation
    {
        private static readonly DisplayInformation Instance = new DisplayInformation();

        private DisplayInformation()
        {
        }

        public static DisplayInformation GetForCurrentView() => Instance;

        public double RawPixelsPerViewPixel => 1;

        public DisplayOrientations CurrentOrientation => DisplayOrientations.Landscape;
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class ApplicationView
    {
        private static readonly ApplicationView Instance = new ApplicationView();

        private ApplicationView()
        {
        }

        public static ApplicationView GetForCurrentView() => Instance;

        public Rect VisibleBounds => Windows.UI.Xaml.Window.Current.Bounds;
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
        object Id { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label, UICommandInvokedHandler action, object commandId)
        {
            Label = label;
            Invoked = action;
            Id = commandId;
        }

        public string Label { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
        public object Id { get; set; }
    }

    /// <summary>Writes what it would show to standard output; it stays open until it is answered.</summary>
    public sealed class MessageDialog
    {
        private static MessageDialog _shown;
        private readonly TaskCompletionSource<IUICommand> _answered = new TaskCompletionSource<IUICommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly string _content;
        private readonly string _title;

        public MessageDialog(string content, string title)
        {
            _content = content;
            _title = title;
        }

        public IList<IUICommand> Commands { get; } = new List<IUICommand>();

        public IAsyncOperation<IUICommand> ShowAsync()
        {
            // With no commands added, nothing can be answered in this stub; Windows shows a
            // default Close command.
            var buttons = string.Join(" ", Commands.Select(c => "[" + c.Label + "]"));
            Console.WriteLine("[MessageDialog] " + _title + ": " + _content + " " + buttons);
            // Showing a second dialog here replaces the first; Windows fails ShowAsync while
            // another dialog is open.
            _shown = this;
            return _answered.Task.AsAsyncOperation();
        }

        /// <summary>Stand-in extra: a person's answer to the dialog now shown with its N-th command (from 0,
        /// in the order they were added); invokes the command and returns it, or null when no dialog is shown.</summary>
        public static IUICommand Answer(int index)
        {
            var dialog = _shown;
            if (dialog == null) return null;
            var command = dialog.Commands[index];
            _shown = null;
            command.Invoked?.Invoke(command);
            dialog._answered.TrySetResult(command);
            return command;
        }
    }
}

/*
 * Shows a popup sized to the whole app window and drives it through IsOpen. Setting IsOpen to true
 * opens the popup and navigates its Frame to CmpPage, passing Url, Tcs, the frame and a close
 * callback. Setting it to false closes the popup and stops following window size changes. Each
 * real change also reports the new open state to ApplicationManager2.
 */
using System.Threading.Tasks;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DaltaNia.Controls.Cmp
{
    /// <summary>
    /// GDPR 동의 절차를 진행하는 창입니다
    /// </summary>
    internal sealed partial class CmpPopupWindow
    {
        public CmpPopupWindow()
        {
            InitializeComponent();
            // The popup first takes the window's current size, then follows later resizes through
            // Current_SizeChanged.
            LayoutRoot.Width = Window.Current.Bounds.Width;
            LayoutRoot.Height = Window.Current.Bounds.Height;

            Window.Current.SizeChanged += Current_SizeChanged;
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            LayoutRoot.Width = e.Size.Width;
            LayoutRoot.Height = e.Size.Height;
        }

        private bool _isOpen;

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                // Setting the same value again does nothing, so the page is not navigated twice
                // and the input event is not fired twice.
                if(_isOpen == value)
                    return;

                _isOpen = value;
                SetState();
            }
        }

        /// <summary>
        /// Url and Tcs are copied into the navigation parameter only when IsOpen becomes true, so
        /// set them first.
        /// </summary>
        public string Url { get; set; }

        public TaskCompletionSource<ProcessResult> Tcs { get; set; }

        private void SetState()
        {
            if (_isOpen)
            {
                Popup.IsOpen = true;
                Frame.Navigate(typeof(CmpPage), new CmpNavigationParam
                {
                    Url = Url,
                    Tcs = Tcs,
                    CurrentFrame = Frame,
                    Callback = MessageDisplayed
                });
            }
            else
            {
                Popup.IsOpen = false;
                Window.Current.SizeChanged -= Current_SizeChanged;
            }

            // This runs on both open and close and passes the new state, true or false.
            ApplicationManager2.FireUnitySetInputEvent(_isOpen);
        }

        private void MessageDisplayed()
        {
            // Going through the setter means a close from the page also runs SetState's close
            // steps.
            IsOpen = false;
        }
    }
}

// Stand-in for the Windows Runtime XAML framework (Windows.UI.Xaml and its Controls, Primitives,
// Media, Imaging, Animation, Navigation, Data, Input, Automation.Peers, Documents and Markup
// namespaces), and for the one type used from Windows.UI. Nothing is drawn: the window is a plain
// 1280x720 rectangle, elements keep their parent and children, and Loading/Loaded/Unloaded are
// raised as elements join and leave the window's tree or an open popup's tree. A person's input is
// played through automation peers (buttons) and the Tap() extra (taps).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI
{
    /// <summary>
    /// No colors are defined here, unlike Windows.UI.Colors, which has a static property for each
    /// named color.
    /// </summary>
    public static class Colors
    {
    }
}

namespace Windows.UI.Xaml
{
    public class DependencyObject
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs
    {
    }

    public enum HorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Stretch = 3,
    }

    public enum VerticalAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2,
        Stretch = 3,
    }

    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1,
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) => TimeSpan = timeSpan;

        public TimeSpan TimeSpan { get; }
    }

    public class DataTemplate : DependencyObject
    {
        private readonly Func<object, UIElement> _loadContent;

        /// <summary>Stand-in extra: the template as the XAML compiler's code builds it, its content bound to an item.</summary>
        public DataTemplate(Func<object, UIElement> loadContent) => _loadContent = loadContent;

        internal UIElement LoadContent(object item) => _loadContent(item);
    }

    public class UIElement : DependencyObject
    {
        internal UIElement TreeParent;
        internal bool InLiveTree;

        public Visibility Visibility { get; set; }

        public event TappedEventHandler Tapped;

        /// <summary>Stand-in extra: a person's tap on this element.</summary>
        public void Tap() => Tapped?.Invoke(this, new TappedRoutedEventArgs());

        /// <summary>The elements directly below this one.</summary>
        internal virtual IEnumerable<UIElement> TreeChildren => Enumerable.Empty<UIElement>();

        internal virtual void OnLiveTreeChanged()
        {
        }
    }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;

        /// <summary>
        /// With no layout pass, the actual size is the set Width or Height, or 0 when unset. On
        /// Windows, layout computes it.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;

        public DependencyObject Parent => TreeParent;

        public bool IsLoaded => InLiveTree;

        public event TypedEventHandler<FrameworkElement, object> Loading;
        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;

        internal override void OnLiveTreeChanged()
        {
            if (InLiveTree)
            {
                Loading?.Invoke(this, null);
                Loaded?.Invoke(this, new RoutedEventArgs());
            }
            else
                Unloaded?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>Keeps parent links and raises Loaded/Unloaded when an element's place in the tree changes.</summary>
    internal static class ElementTree
    {
        /// <summary>Puts the element in the parent's field in place of the one there, detaching that one and attaching the new one.</summary>
        public static void Replace<T>(UIElement parent, ref T field, T value) where T : class
        {
            var old = field;
            if (old == value)
                return;
            field = value;
            Detach(parent, old as UIElement);
            Attach(parent, value as UIElement);
        }

        public static void Attach(UIElement parent, UIElement child)
        {
            if (child == null)
                return;
            if (child.TreeParent != null && child.TreeParent != parent)
                throw new InvalidOperationException("Element is already the child of another element.");
            child.TreeParent = parent;
            Refresh(child);
        }

        public static void Detach(UIElement parent, UIElement child)
        {
            if (child == null || child.TreeParent != parent)
                return;
            child.TreeParent = null;
            Refresh(child);
        }

        /// <summary>Brings the element and its descendants up to date with where the element now is.</summary>
        public static void Refresh(UIElement element)
        {
            if (element != null)
                Update(element, IsLive(element));
        }

        // Live: reachable from the window's content, or inside an open popup.
        private static bool IsLive(UIElement element)
        {
            for (var node = element; ; node = node.TreeParent)
            {
                if (node.TreeParent is Popup popup)
                    return popup.IsOpen;
                if (node.TreeParent == null)
                    return node == Window.Current.Content;
            }
        }

        private static void Update(UIElement element, bool live)
        {
            if (element.InLiveTree != live)
            {
                element.InLiveTree = live;
                element.OnLiveTreeChanged();
            }
            foreach (var child in element.TreeChildren.ToArray())
            {
                if (child.TreeParent == element)
                    Update(child, element is Popup popup ? popup.IsOpen : element.InLiveTree);
            }
        }
    }

    public delegate void WindowSizeChangedEventHandler(object sender, WindowSizeChangedEventArgs e);

    public sealed class WindowSizeChangedEventArgs
    {
        internal WindowSizeChangedEventArgs(Size size) => Size = size;

        public Size Size { get; }
    }

    /// <summary>The application's one window: 1280x720; its content is set by the host.</summary>
    public sealed class Window
    {
        private UIElement _content;

        private Window()
        {
        }

        public static Window Current { get; } = new Window();

        public Rect Bounds => new Rect(0, 0, 1280, 720);

        public UIElement Content
        {
            get => _content;
            set
            {
                var old = _content;
                if (old == value)
                    return;
                _content = value;
                ElementTree.Refresh(old);
                ElementTree.Refresh(value);
            }
        }

        /// <summary>
        /// Nothing here raises SizeChanged, since Bounds never changes.
        /// </summary>
        public event WindowSizeChangedEventHandler SizeChanged;
    }

    /// <summary>Raises Tick every Interval while started, from a thread-pool timer.</summary>
    public class DispatcherTimer
    {
        private readonly Timer _timer;
        private readonly object _gate = new object();
        private TimeSpan _interval;
        private bool _started;

        public DispatcherTimer()
        {
            _timer = new Timer(OnTimer);
        }

        public TimeSpan Interval
        {
            get => _interval;
            set
            {
                lock (_gate)
                {
                    _interval = value;
                    if (_started)
                        _timer.Change(_interval, _interval);
                }
            }
        }

        public event EventHandler<object> Tick;

        /// <summary>Starts the timer, or restarts it when it is running.</summary>
        public void Start()
        {
            lock (_gate)
            {
                _started = true;
                _timer.Change(_interval, _interval);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _started = false;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnTimer(object state)
        {
            lock (_gate)
            {
                if (!_started)
                    return;
            }
            // Tick is raised on a thread-pool thread here, unlike Windows, which raises it on the
            // UI thread.
            Tick?.Invoke(this, null);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get => _content;
            set => ElementTree.Replace(this, ref _content, value);
        }

        internal override IEnumerable<UIElement> TreeChildren
        {
            get
            {
                if (_content != null)
                    yield return _content;
            }
        }
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get => _content;
            set => ElementTree.Replace(this, ref _content, value);
        }

        internal override IEnumerable<UIElement> TreeChildren
        {
            get
            {
                if (_content is UIElement element)
                    yield return element;
            }
        }
    }

    /// <summary>A panel's children; adding or removing one attaches it to or detaches it from the panel.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly Panel _owner;

        internal UIElementCollection(Panel owner) => _owner = owner;

        protected override void InsertItem(int index, UIElement item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            if (item.TreeParent != null)
                throw new InvalidOperationException("Element is already the child of another element.");
            base.InsertItem(index, item);
            ElementTree.Attach(_owner, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            var old = this[index];
            if (old == item)
                return;
            if (item.TreeParent != null)
                throw new InvalidOperationException("Element is already the child of another element.");
            base.SetItem(index, item);
            ElementTree.Detach(_owner, old);
            ElementTree.Attach(_owner, item);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index];
            base.RemoveItem(index);
            ElementTree.Detach(_owner, old);
        }

        protected override void ClearItems()
        {
            var old = this.ToArray();
            base.ClearItems();
            foreach (var item in old)
                ElementTree.Detach(_owner, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        internal override IEnumerable<UIElement> TreeChildren => Children;
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Button : ButtonBase
    {
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    /// <summary>
    /// Shows its selected item through ItemTemplateSelector or ItemTemplate: the element built for it is its child,
    /// built again when another item comes to be selected. When its items change, the selection follows the item
    /// shown while that item is still there, else it moves to the nearest index, as a Selector's does.
    /// </summary>
    public class FlipView : Control
    {
        private readonly object _gate = new object();
        private object _itemsSource;
        private int _selectedIndex = -1;
        private object _shownItem;
        private UIElement _shown;

        public object ItemsSource
        {
            get => _itemsSource;
            set
            {
                if (_itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= OnItemsChanged;
                _itemsSource = value;
                if (value is INotifyCollectionChanged items)
                    items.CollectionChanged += OnItemsChanged;
                Refresh(itemsChanged: true);
            }
        }

        /// <summary>
        /// No SelectionChanged event exists here. A change of selection, whether set directly or
        /// caused by the items changing, is reported to no one, unlike the Windows FlipView.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                lock (_gate)
                    _selectedIndex = value;
                Refresh(itemsChanged: false);
            }
        }

        public DataTemplate ItemTemplate { get; set; }

        public DataTemplateSelector ItemTemplateSelector { get; set; }

        internal override IEnumerable<UIElement> TreeChildren
        {
            get
            {
                var shown = _shown;
                if (shown != null)
                    yield return shown;
            }
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Refresh(itemsChanged: true);

        private void Refresh(bool itemsChanged)
        {
            lock (_gate)
            {
                var items = (_itemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                if (itemsChanged)
                    _selectedIndex = items.IndexOf(_shownItem) is var at && at >= 0 ? at : Math.Min(Math.Max(_selectedIndex, 0), items.Count - 1);
                var item = _selectedIndex >= 0 && _selectedIndex < items.Count ? items[_selectedIndex] : null;
                if (item == _shownItem)
                    return;

                _shownItem = item;
                var template = item == null ? null : ItemTemplateSelector?.SelectTemplate(item, this) ?? ItemTemplate;
                ElementTree.Replace(this, ref _shown, template?.LoadContent(item));
            }
        }
    }

    public class Page : UserControl
    {
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }
    }

    /// <summary>Shows one page at a time and keeps the pages navigated away from (type and parameter) on a back stack.</summary>
    public class Frame : ContentControl
    {
        private readonly Stack<(Type PageType, object Parameter)> _backStack = new Stack<(Type PageType, object Parameter)>();
        private Type _currentPageType;
        private object _currentParameter;

        public bool CanGoBack => _backStack.Count > 0;

        public bool Navigate(Type sourcePageType, object parameter)
        {
            if (sourcePageType == null)
                throw new ArgumentNullException(nameof(sourcePageType));
            // Navigation here cannot be cancelled, and Navigate always returns true, because
            // NavigatingCancelEventArgs has no Cancel. On Windows, a page can cancel in
            // OnNavigatingFrom, and Navigate then returns false.
            if (Content is Page)
                _backStack.Push((_currentPageType, _currentParameter));
            Show(sourcePageType, parameter, NavigationMode.New);
            return true;
        }

        public void GoBack(NavigationTransitionInfo transitionInfoOverride)
        {
            if (!CanGoBack)
                return;
            // No forward stack is kept here, so the page left by GoBack is dropped. The Windows
            // Frame keeps it for GoForward.
            var entry = _backStack.Pop();
            Show(entry.PageType, entry.Parameter, NavigationMode.Back);
        }

        private void Show(Type pageType, object parameter, NavigationMode mode)
        {
            var current = Content as Page;
            current?.OnNavigatingFrom(new NavigatingCancelEventArgs(mode));

            var page = (Page)Activator.CreateInstance(pageType, nonPublic: true);

            current?.OnNavigatedFrom(new NavigationEventArgs(mode, parameter, pageType));
            _currentPageType = pageType;
            _currentParameter = parameter;
            page.OnNavigatedTo(new NavigationEventArgs(mode, parameter, pageType));
            Content = page;
        }
    }

    /// <summary>Shows a media player: its source is handed to its MediaPlayer, which opens it; there is no decoder, so nothing plays.</summary>
    public class MediaPlayerElement : FrameworkElement
    {
        private IMediaPlaybackSource _source;

        public MediaPlayer MediaPlayer { get; set; }

        public IMediaPlaybackSource Source
        {
            get => _source;
            set
            {
                _source = value;
                if (value != null && MediaPlayer == null)
                    MediaPlayer = new MediaPlayer();
                if (MediaPlayer != null)
                    MediaPlayer.Source = value;
            }
        }
    }

    /// <summary>The older web view control; there is no script engine, so scripts return an empty string.</summary>
    public sealed class WebView : FrameworkElement
    {
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            return Task.FromResult(string.Empty).AsAsyncOperation();
        }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool isSuccess)
        {
            Uri = uri;
            IsSuccess = isSuccess;
        }

        public Uri Uri { get; }
        public bool IsSuccess { get; }
    }

    public sealed class WebViewNewWindowRequestedEventArgs
    {
        internal WebViewNewWindowRequestedEventArgs(Uri uri) => Uri = uri;

        public Uri Uri { get; }
        public bool Handled { get; set; }
    }

    public class DataTemplateSelector
    {
        public DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return SelectTemplateCore(item, container);
        }

        protected virtual DataTemplate SelectTemplateCore(object item, DependencyObject container)
        {
            return null;
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    /// <summary>Raises Checked or Unchecked as IsChecked changes, whoever changes it.</summary>
    public class ToggleButton : ButtonBase
    {
        private bool? _isChecked = false;

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                // Setting IsChecked to null raises nothing here, unlike Windows, which raises
                // Indeterminate.
                if (value == true)
                    Checked?.Invoke(this, new RoutedEventArgs());
                else if (value == false)
                    Unchecked?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal void Toggle()
        {
            IsChecked = IsChecked != true;
            OnClick();
        }
    }

    /// <summary>Shows its child above the window's content while open.</summary>
    public sealed class Popup : FrameworkElement
    {
        private static readonly List<Popup> OpenPopups = new List<Popup>();

        private UIElement _child;
        private bool _isOpen;

        public UIElement Child
        {
            get => _child;
            set => ElementTree.Replace(this, ref _child, value);
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                lock (OpenPopups)
                {
                    if (value)
                        OpenPopups.Add(this);
                    else
                        OpenPopups.Remove(this);
                }
                ElementTree.Refresh(_child);
            }
        }

        internal static IReadOnlyList<Popup> GetOpenPopups()
        {
            lock (OpenPopups)
                return OpenPopups.ToArray();
        }

        internal override IEnumerable<UIElement> TreeChildren
        {
            get
            {
                if (_child != null)
                    yield return _child;
            }
        }
    }
}

namespace Windows.UI.Xaml.Media
{
    public class ImageSource : DependencyObject
    {
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// Only the children kept here are counted: content, popup child or panel children. Windows
        /// counts the elements of each control's template, so a Button with text content has
        /// children there but none here.
        /// </summary>
        public static int GetChildrenCount(DependencyObject reference)
        {
            return reference is UIElement element ? element.TreeChildren.Count() : 0;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            if (!(reference is UIElement element))
                throw new ArgumentOutOfRangeException(nameof(childIndex));
            return element.TreeChildren.ElementAt(childIndex);
        }

        /// <summary>
        /// The window argument is ignored; every open popup is returned.
        /// </summary>
        public static IReadOnlyList<Popup> GetOpenPopups(Window window)
        {
            return Popup.GetOpenPopups();
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    /// <summary>An image by its source file; nothing is decoded.</summary>
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) => UriSource = uriSource;

        public Uri UriSource { get; set; }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    /// <summary>Runs no animation: Begin raises Completed once its duration has passed.</summary>
    public sealed class Storyboard : DependencyObject
    {
        private static readonly TimeSpan ShortestDelay = TimeSpan.FromMilliseconds(50);
        private int _runs;

        public Duration Duration { get; set; }

        public event EventHandler<object> Completed;

        /// <summary>
        /// Completed is raised on a thread-pool thread here, unlike Windows, which raises it on the
        /// UI thread. A zero or unset duration still waits 50 ms.
        /// </summary>
        public void Begin()
        {
            int run = Interlocked.Increment(ref _runs);
            var delay = Duration.TimeSpan > ShortestDelay ? Duration.TimeSpan : ShortestDelay;
            Task.Delay(delay).ContinueWith(_ =>
            {
                // Only the latest Begin completes.
                if (run == Volatile.Read(ref _runs))
                    Completed?.Invoke(this, null);
            }, TaskScheduler.Default);
        }
    }

    public class NavigationTransitionInfo : DependencyObject
    {
        protected NavigationTransitionInfo()
        {
        }
    }

    public sealed class EntranceNavigationTransitionInfo : NavigationTransitionInfo
    {
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode
    {
        New = 0,
        Back = 1,
        Forward = 2,
        Refresh = 3,
    }

    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(NavigationMode mode, object parameter, Type sourcePageType)
        {
            NavigationMode = mode;
            Parameter = parameter;
            SourcePageType = sourcePageType;
        }

        public NavigationMode NavigationMode { get; }
        public object Parameter { get; }
        public Type SourcePageType { get; }
    }

    public sealed class NavigatingCancelEventArgs
    {
        internal NavigatingCancelEventArgs(NavigationMode mode) => NavigationMode = mode;

        public NavigationMode NavigationMode { get; }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);
        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);

    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    /// <summary>Presses its button as a person would: the button raises Click.</summary>
    public class ButtonAutomationPeer
    {
        private readonly Button _owner;

        public ButtonAutomationPeer(Button owner) => _owner = owner;

        public void Invoke() => _owner.OnClick();
    }

    /// <summary>Toggles its toggle button as a person would: IsChecked flips, then Click is raised.</summary>
    public class ToggleButtonAutomationPeer
    {
        private readonly ToggleButton _owner;

        public ToggleButtonAutomationPeer(ToggleButton owner) => _owner = owner;

        public void Toggle() => _owner.Toggle();
    }
}

namespace Windows.UI.Xaml.Documents
{
    public sealed class Paragraph : DependencyObject
    {
    }
}

namespace Windows.UI.Xaml.Markup
{
    /// <summary>
    /// No Load method exists here, unlike Windows, whose XamlReader parses XAML text into objects.
    /// </summary>
    public static class XamlReader
    {
    }
}

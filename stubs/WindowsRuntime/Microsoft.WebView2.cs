// Stand-in for the WebView2 control (Microsoft.UI.Xaml.Controls.WebView2) and its core
// (Microsoft.Web.WebView2.Core). Pages are fetched through the stand-in HTTP stack but not
// rendered; there is no script engine, so scripts are kept, not run, and a page's side
// (its calls to host objects, its requests for new windows) is played by the host. A page
// that a navigation brings replaces the document: the scripts run in the one before it are
// gone, and those added to run on each new document are run in it first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace Microsoft.UI.Xaml.Controls
{
    public class WebView2 : Windows.UI.Xaml.Controls.Control
    {
        private readonly List<string> _scripts = new List<string>();
        private readonly List<string> _documentCreatedScripts = new List<string>();
        private Uri _source;
        private int _navigations;

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The page being shown; setting it navigates there.</summary>
        public Uri Source
        {
            get => _source;
            set
            {
                if (value == null || Equals(_source, value))
                    return;
                EnsureCore();
                Navigate(value);
            }
        }

        public event TypedEventHandler<WebView2, CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView2, CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Stand-in extra: every script run in the current document, through this view or its CoreWebView2, in order.</summary>
        public IReadOnlyList<string> ExecutedScripts
        {
            get
            {
                lock (_scripts)
                    return _scripts.ToArray();
            }
        }

        /// <summary>Stand-in extra: the text of the last page fetched, or null.</summary>
        public string DocumentText { get; private set; }

        public IAsyncAction EnsureCoreWebView2Async()
        {
            EnsureCore();
            return Task.CompletedTask.AsAsyncAction();
        }

        public IAsyncOperation<string> ExecuteScriptAsync(string javascriptCode)
        {
            return RunScript(javascriptCode);
        }

        private void EnsureCore()
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this);
        }

        // No script engine: the script is kept, and its result is JSON null.
        internal IAsyncOperation<string> RunScript(string javascriptCode)
        {
            lock (_scripts)
                _scripts.Add(javascriptCode);
            return Task.FromResult("null").AsAsyncOperation();
        }

        internal void AddDocumentCreatedScript(string javascriptCode)
        {
            lock (_scripts)
                _documentCreatedScripts.Add(javascriptCode);
        }

        internal void Navigate(Uri uri)
        {
            int navigation = Interlocked.Increment(ref _navigations);
            // No handler can stop the navigation here: these args have no Cancel, whereas in
            // WebView2 setting Cancel in NavigationStarting stops it.
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri));
            _source = uri;
            _ = FetchAsync(uri, navigation);
        }

        private async Task FetchAsync(Uri uri, int navigation)
        {
            await Task.Yield();
            bool isSuccess;
            string text;
            try
            {
                if (uri.Scheme == "about")
                {
                    isSuccess = true;
                    text = string.Empty;
                }
                else
                {
                    using (var client = new Windows.Web.Http.HttpClient())
                    {
                        var response = await client.GetAsync(uri);
                        isSuccess = response.IsSuccessStatusCode;
                        text = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {
                isSuccess = false;
                text = null;
            }

            // A navigation overtaken by a later one fails, as a cancelled one does.
            if (navigation != Volatile.Read(ref _navigations))
            {
                isSuccess = false;
            }
            else
            {
                DocumentText = text;
                lock (_scripts)
                {
                    _scripts.Clear();
                    _scripts.AddRange(_documentCreatedScripts);
                }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The browser core of a WebView2.</summary>
    public sealed class CoreWebView2
    {
        private readonly Microsoft.UI.Xaml.Controls.WebView2 _owner;
        private readonly Dictionary<string, object> _hostObjects = new Dictionary<string, object>();

        internal CoreWebView2(Microsoft.UI.Xaml.Controls.WebView2 owner) => _owner = owner;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();

        public event TypedEventHandler<CoreWebView2, CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>Stand-in extra: the objects added for the page's scripts, by name.</summary>
        public IReadOnlyDictionary<string, object> HostObjects
        {
            get
            {
                lock (_hostObjects)
                    return new Dictionary<string, object>(_hostObjects);
            }
        }

        public void Navigate(string uri)
        {
            _owner.Navigate(new Uri(uri));
        }

        public IAsyncOperation<string> ExecuteScriptAsync(string javaScript)
        {
            return _owner.RunScript(javaScript);
        }

        public IAsyncOperation<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _owner.AddDocumentCreatedScript(javaScript);
            return Task.FromResult(Guid.NewGuid().ToString()).AsAsyncOperation();
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            lock (_hostObjects)
                _hostObjects[name] = rawObject;
        }

        /// <summary>Pages make no resource requests here, so the filter is accepted and never matched.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
        }

        /// <summary>Stand-in extra: plays the page asking to open a new window on the given address.</summary>
        public CoreWebView2NewWindowRequestedEventArgs RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args;
        }
    }

    public sealed class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
        }

        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebResourceContext
    {
        All = 0,
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie()
        {
        }
    }

    /// <summary>No page sets cookies here, so there are none to list or delete.</summary>
    public sealed class CoreWebView2CookieManager
    {
        internal CoreWebView2CookieManager()
        {
        }

        public IAsyncOperation<IReadOnlyList<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult<IReadOnlyList<CoreWebView2Cookie>>(Array.Empty<CoreWebView2Cookie>()).AsAsyncOperation();
        }

        public void DeleteCookie(CoreWebView2Cookie cookie)
        {
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Handled { get; set; }

        /// <summary>
        /// The deferral does nothing in this stub. RequestNewWindow returns as soon as the handlers
        /// return, even if one holds a deferral, whereas in WebView2 a deferral holds the
        /// new-window request until Complete is called.
        /// </summary>
        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        internal CoreWebView2Deferral()
        {
        }

        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }
}

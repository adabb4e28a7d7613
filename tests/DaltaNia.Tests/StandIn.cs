using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DaltaNiaAdService;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Xunit;
using XamlTree = Windows.UI.Xaml.Media.VisualTreeHelper;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNia.Tests
{
    /// <summary>
    /// The stand-in ad service, started in-process on a free port before any test, with the SDK's hosts
    /// and its app-data folder pointed at this machine.
    /// </summary>
    internal static class StandIn
    {
        public static AdServer Server { get; private set; }

        public static StringWriter ServerLog { get; } = new StringWriter();

        public static string AppId => "test-app";

        /// <summary>
        /// Read from the server's own app data, so it always matches what the server verifies.
        /// </summary>
        public static string SecretKey => Server.Data.Apps[AppId].SecretKey;

        /// <summary>
        /// Runs before any test in the assembly, so the variables are set before any test reaches
        /// the SDK.
        /// </summary>
        [ModuleInitializer]
        internal static void Start()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so the server can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Synchronized because the server writes from its request handling while tests read
            // the log.
            Server = new AdServer { Log = TextWriter.Synchronized(ServerLog) };
            Server.Start($"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", Server.StandInHosts);
            Environment.SetEnvironmentVariable("STANDIN_APPDATA",
                Path.Combine(Path.GetTempPath(), "daltania-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>The service's log lines written after <paramref name="mark"/> (a length of the log).</summary>
        public static string[] LogSince(int mark) =>
            ServerLog.ToString().Substring(mark).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// A character count of the log; LogSince takes the text after it and splits on '\n',
        /// dropping empty lines.
        /// </summary>
        public static int LogMark => ServerLog.ToString().Length;

        /// <summary>The element and all below it, in the order its view built them.</summary>
        public static IEnumerable<DependencyObject> Tree(DependencyObject element) =>
            new[] { element }.Concat(Enumerable.Range(0, XamlTree.GetChildrenCount(element)).SelectMany(i => Tree(XamlTree.GetChild(element, i))));

        /// <summary>A person presses the view's n-th button (buttons and toggle buttons from 0, in the XAML's order).</summary>
        public static void Press(DependencyObject view, int n) =>
            new ButtonAutomationPeer((Button)Tree(view).OfType<ButtonBase>().ElementAt(n)).Invoke();

        /// <summary>A person taps the ad the view shows.</summary>
        public static void Tap(DependencyObject view) =>
            Tree(view).OfType<UIElement>().First(e => e is Image or MediaPlayerElement).Tap();

        /// <summary>Waits until the condition holds, or fails after a few seconds.</summary>
        public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
        {
            // The condition is checked before each 50 ms pause, so one that already holds returns
            // at once.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
            }
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DaltaNiaAdService;
using Xunit;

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

        public static string SecretKey => Server.Data.Apps[AppId].SecretKey;

        [ModuleInitializer]
        internal static void Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new AdServer { Log = TextWriter.Synchronized(ServerLog) };
            Server.Start($"http://127.0.0.1:{port}/");
            Environment.SetEnvironmentVariable("STANDIN_HOSTS", Server.StandInHosts);
            Environment.SetEnvironmentVariable("STANDIN_APPDATA",
                Path.Combine(Path.GetTempPath(), "daltania-tests-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>The service's log lines written after <paramref name="mark"/> (a length of the log).</summary>
        public static string[] LogSince(int mark) =>
            ServerLog.ToString().Substring(mark).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        public static int LogMark => ServerLog.ToString().Length;

        /// <summary>Waits until the condition holds, or fails after a few seconds.</summary>
        public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(50))
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting");
            }
        }
    }
}

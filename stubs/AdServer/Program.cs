// Stand-in for the DaltaNia ad service: starts it on the prefix given (default http://127.0.0.1:5080/) until stopped.
using DaltaNiaAdService;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";

using var server = new AdServer();
server.Start(prefix);
Console.WriteLine($"Listening on {server.Prefix}");
Console.WriteLine($"STANDIN_HOSTS={server.StandInHosts}");

// Ctrl+C or SIGTERM stops it; stdin is not read, so it also runs in the background.
using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FileQuickie.Updater;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.FSharp.Control;
using Service;
using Xunit;

namespace FileQuickie.Tests
{
    /// <summary>
    /// The app server's stand-in (stubs/app-server) and the service's run in this process, which the
    /// window and every proxy of the tests reach over the queues; the window starts on first use.
    /// The service reads the one announcement queue, tmsl, so these tests run alone.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        internal static readonly string Repo = FindRepo();
        internal readonly string Root = Path.Combine(TestHome.Folder, "FileQuickie");
        internal readonly FileQuickieService Service = new FileQuickieService(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
        readonly Process appServer;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly Lazy<RunningWindow> window;

        public RunningService()
        {
            string url = FreeUrl();
            appServer = StartAppServer(url);
            Environment.SetEnvironmentVariable("FILEQUICKIE_APP_URL", url);
            Environment.SetEnvironmentVariable("FILEQUICKIE_DOWNLOADS_URL", url);
            // Marked as updating, its first update check (30 s after start) skips: the update tests
            // point the downloads address of this process at their site, and this service's folder is
            // the tests' own.
            Service.updating = true;
            FSharpAsync.StartAsTask(new ServiceUpdater.ServiceRunClosure(Service, stop.Token).Invoke(null), null, null);
            Eventually(() => Directory.Exists(Path.Combine(TestHome.Folder, "FileQuickieDrive")), 60, () => "The service never mounted its drive");
            window = new Lazy<RunningWindow>(() => new RunningWindow(Root));
        }

        internal RunningWindow Window => window.Value;

        static string FindRepo()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "FileQuickie.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }

        internal static string FreeUrl()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            int free = ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            return $"http://127.0.0.1:{free}";
        }

        /// <summary>Starts stubs/app-server on the url's port and waits until it answers.</summary>
        internal static Process StartAppServer(string url)
        {
            Process server = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(Repo, "stubs", "app-server", "server.py")} {new Uri(url).Port}") { RedirectStandardOutput = true });
            Assert.Contains("App server stand-in", server.StandardOutput.ReadLine());
            return server;
        }

        /// <summary>Polls until the condition holds; fails with the message past the seconds given.</summary>
        internal static void Eventually(Func<bool> condition, int seconds, Func<string> failure)
        {
            for (var clock = Stopwatch.StartNew(); !condition(); Thread.Sleep(20))
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                    Assert.Fail(failure());
        }

        /// <summary>
        /// Runs the executable (from the folder, else the test's output) with --service; its output
        /// gathers in the builder. The downloads address is the app server's unless one is given.
        /// </summary>
        internal static Process StartService(string url, StringBuilder output, string folder = null, string downloadsUrl = null)
        {
            var start = new ProcessStartInfo("dotnet", $"exec {Path.Combine(folder ?? AppContext.BaseDirectory, "FileQuickie.dll")} --service")
            { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["FILEQUICKIE_APP_URL"] = url;
            start.Environment["FILEQUICKIE_DOWNLOADS_URL"] = downloadsUrl ?? url;
            Process service = Process.Start(start);
            service.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            return service;
        }

        internal static void WaitFor(StringBuilder output, params string[] lines) =>
            Eventually(() => { lock (output) return lines.All(output.ToString().Contains); }, 90, () => $"Never printed {string.Join(", ", lines)}:\n{output}");

        public void Dispose()
        {
            if (window.IsValueCreated)
                window.Value.Dispose();
            stop.Cancel();
            appServer.Kill();
        }
    }

    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<RunningService> { }
}

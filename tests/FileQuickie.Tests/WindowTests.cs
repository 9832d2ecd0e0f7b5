using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EtoApp;
using FileQuickie.CoreTypes;
using Microsoft.FSharp.Core;
using Xunit;
using DM = Services.DownloadManager;

namespace FileQuickie.Tests
{
    /// <summary>Lines typed into the window: the GTK stand-in reads them from Console.In.</summary>
    internal sealed class TypedLines : TextReader
    {
        internal readonly BlockingCollection<string> Lines = new();
        public override string ReadLine() => Lines.Take();
    }

    /// <summary>
    /// The service (the executable with --service, against a connectivity answer on 127.0.0.1) and
    /// the window (Program.Main without arguments) on its own UI thread, driven through its input
    /// and read from its output. Eto allows one application per process, so the window tests share it.
    /// </summary>
    public sealed class RunningWindow : IDisposable
    {
        internal readonly string Root = Path.Combine(TestHome.Folder, "FileQuickie");
        readonly HttpListener appServer = new();
        readonly Process service;
        readonly Thread ui;
        readonly TypedLines input = new();
        readonly StringBuilder output = new();
        readonly TextWriter consoleOut = Console.Out;
        readonly TextReader consoleIn = Console.In;

        public RunningWindow()
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "first.txt"), "first");

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            appServer.Prefixes.Add(url);
            appServer.Start();
            new Thread(() =>
            {
                while (appServer.IsListening)
                    try { appServer.GetContext().Response.Close(); }
                    catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();

            var start = new ProcessStartInfo("dotnet", $"exec {Path.Combine(AppContext.BaseDirectory, "FileQuickie.dll")} --service")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["FILEQUICKIE_APP_URL"] = url;
            service = Process.Start(start);
            service.OutputDataReceived += (_, _) => { };
            service.ErrorDataReceived += (_, _) => { };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();

            Console.SetIn(input);
            Console.SetOut(TextWriter.Synchronized(new StringWriter(output)));
            ui = new Thread(() => EtoApp.Gtk.Program.Main(new string[0])) { IsBackground = true };
            ui.Start();
            WaitFor("first.txt");
        }

        internal void Type(string line) => input.Lines.Add(line);

        /// <summary>Waits until the window has printed the text; gives everything printed.</summary>
        internal string WaitFor(string text)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(50))
                lock (output)
                    if (output.ToString().Contains(text))
                        return output.ToString();
            throw new TimeoutException($"The window never showed {text}:\n{output}");
        }

        public void Dispose()
        {
            Type("quit");
            ui.Join(TimeSpan.FromSeconds(10));
            Console.SetOut(consoleOut);
            Console.SetIn(consoleIn);
            service.Kill(true);
            appServer.Stop();
        }
    }

    public class RunAppTests
    {
        [Fact]
        public void RunAppRunsTheServiceWithServiceArgumentElseTheWindow()
        {
            var ran = new List<string>();
            var runService = FuncConvert.FromFunc<string[], int>(args => { ran.Add("service " + string.Join(" ", args)); return 1; });
            var runUi = FuncConvert.FromFunc<Unit, int>(_ => { ran.Add("window"); return 2; });

            Assert.Equal(1, App.runApp(new[] { "--service" }, runService, runUi));
            Assert.Equal(2, App.runApp(new string[0], runService, runUi));
            Assert.Equal(new[] { "service --service", "window" }, ran);
        }
    }

    [CollectionDefinition("window", DisableParallelization = true)]
    public class WindowCollection : ICollectionFixture<RunningWindow> { }

    [Collection("window")]
    public class WindowTests
    {
        readonly RunningWindow window;

        public WindowTests(RunningWindow window) => this.window = window;

        [Fact]
        public void WindowShowsToolbarAndRootEntriesAndRefreshListsANewFile()
        {
            string shown = window.WaitFor("first.txt");
            Assert.Contains("== window: FileQuickie", shown);
            Assert.Contains("toolbar: Refresh [image 24x24 #000000] | Download [image 24x24 #000000]", shown);

            File.WriteAllText(Path.Combine(window.Root, "added.txt"), "added");
            window.Type("click Refresh");
            window.WaitFor("  added.txt");
        }

        [Fact]
        public void DownloadManagerCopiesAFileAndReportsAMissingOneFailed()
        {
            byte[] bytes = new byte[3 * Config.chunkSize + 5];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(window.Root, "big.bin"), bytes);
            string folder = Path.Combine(TestHome.Folder, "Downloads");
            var deps = new DM.Types.DownloadDependencies(App.createCoreClientProxy(FuncConvert.FromFunc<Unit, string>(_ => folder)));

            DM.Types.Model Download(string path)
            {
                var msgs = new BlockingCollection<DM.Types.Msg>();
                var (model, commands) = DM.State.update(deps, DM.Types.Msg.NewDownload(path), DM.State.init(deps).Item1);
                Assert.True(model.Downloads.Single().Item2.IsDownloading);
                foreach (var command in commands)
                    command.Invoke(FuncConvert.FromAction<DM.Types.Msg>(msgs.Add));
                Assert.True(msgs.TryTake(out DM.Types.Msg result, TimeSpan.FromSeconds(30)));
                return DM.State.update(deps, result, model).Item1;
            }

            var done = Download("/big.bin").Downloads.Single();
            Assert.Equal(Path.Combine(folder, "big.bin"), ((DM.Types.DownloadState.Done)done.Item2).file);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "big.bin")));

            Assert.True(Download("/missing.bin").Downloads.Single().Item2.IsFailed);
            Assert.False(File.Exists(Path.Combine(folder, "missing.bin")));
            deps.CoreClient.Dispose();
        }

        [Fact]
        public void ThemeChangeSetsTheToolbarImagesAgainOnTheUiThread()
        {
            window.WaitFor("first.txt");
            var items = Eto.Forms.Application.Instance.MainForm.ToolBar.Items;
            var before = items.Select(item => item.Image).ToList();

            // The GTK stand-in throws if a widget is changed off its UI thread, as GTK forbids it.
            global::Helper.onThemechange.Invoke(null);

            Assert.All(items.Zip(before), pair => Assert.NotSame(pair.Second, pair.First.Image));
            Assert.All(items, item => Assert.NotNull(item.Image));
        }
    }
}

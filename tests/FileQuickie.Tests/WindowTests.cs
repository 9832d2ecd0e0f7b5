/*
 * Runs the FileQuickie window on a background thread with the console redirected, so tests type
 * commands into it and read what it prints. TypedLines queues typed lines for Console.In.
 * RunningWindow collects Console.Out in a synchronized buffer that WaitFor polls. The window comes
 * from the shared service fixture, and Dispose types quit and restores the console. RunAppTests
 * checks which of two recorded functions App.runApp calls. WindowTests drive refresh, download and
 * theme change through the typed commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EtoApp;
using Microsoft.FSharp.Core;
using Xunit;

namespace FileQuickie.Tests
{
    /// <summary>Lines typed into the window: the GTK stand-in reads them from Console.In.</summary>
    internal sealed class TypedLines : TextReader
    {
        /// <summary>
        /// Take blocks until Type adds a line, so ReadLine waits for the next command instead of
        /// reporting end of input.
        /// </summary>
        internal readonly BlockingCollection<string> Lines = new();
        public override string ReadLine() => Lines.Take();
    }

    /// <summary>
    /// The window (Program.Main without arguments) on its own UI thread, over the tests' running
    /// service, driven through its input and read from its output. Eto allows one application per
    /// process, so the window tests share it.
    /// </summary>
    public sealed class RunningWindow : IDisposable
    {
        /// <summary>
        /// The constructor writes first.txt here so the window's first listing has a known entry to
        /// wait for.
        /// </summary>
        internal readonly string Root;
        readonly Thread ui;
        readonly TypedLines input = new();
        readonly StringBuilder output = new();
        /// <summary>
        /// Captured before the constructor redirects the console, so Dispose can put both back.
        /// </summary>
        readonly TextWriter consoleOut = Console.Out;
        readonly TextReader consoleIn = Console.In;

        internal RunningWindow(string root)
        {
            Root = root;
            File.WriteAllText(Path.Combine(Root, "first.txt"), "first");
            // Redirected before the thread starts, so the window's first reads and writes already
            // go through these.
            Console.SetIn(input);
            Console.SetOut(TextWriter.Synchronized(new StringWriter(output)));
            // A background thread does not keep the test process alive if Main never returns.
            ui = new Thread(() => EtoApp.Gtk.Program.Main(new string[0])) { IsBackground = true };
            ui.Start();
            // The constructor blocks until the first listing appears, so every test starts with
            // the window up.
            WaitFor("first.txt");
        }

        internal void Type(string line) => input.Lines.Add(line);

        /// <summary>Waits until the window has printed the text; gives everything printed.</summary>
        internal string WaitFor(string text)
        {
            // The failure message includes everything printed so far.
            RunningService.Eventually(() => { lock (output) return output.ToString().Contains(text); }, 60, () => $"The window never showed {text}:\n{output}");
            lock (output)
                return output.ToString();
        }

        public void Dispose()
        {
            // Typing quit lets Main end; Join waits at most ten seconds, and the console is
            // restored either way.
            Type("quit");
            ui.Join(TimeSpan.FromSeconds(10));
            Console.SetOut(consoleOut);
            Console.SetIn(consoleIn);
        }
    }

    public class RunAppTests
    {
        [Fact]
        public void RunAppRunsTheServiceWithServiceArgumentElseTheWindow()
        {
            var ran = new List<string>();
            // Each function records its call and returns its own code, 1 or 2, so the returned
            // value shows which one ran.
            var runService = FuncConvert.FromFunc<string[], int>(args => { ran.Add("service " + string.Join(" ", args)); return 1; });
            var runUi = FuncConvert.FromFunc<Unit, int>(_ => { ran.Add("window"); return 2; });

            Assert.Equal(1, App.runApp(new[] { "--service" }, runService, runUi));
            Assert.Equal(2, App.runApp(new string[0], runService, runUi));
            // Exactly one entry per call shows that each call ran only one of the two functions.
            Assert.Equal(new[] { "service --service", "window" }, ran);
        }
    }

    [Collection("service")]
    public class WindowTests
    {
        readonly RunningWindow window;

        public WindowTests(RunningService service) => window = service.Window;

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
        public void DownloadOfTheSelectedFileArrivesInTheDownloadFolderOrShowsFailed()
        {
            // Three full chunks plus 5 bytes make the download cover several whole chunks and one
            // short one; seed 7 gives the same bytes on every run.
            byte[] bytes = new byte[3 * Config.chunkSize + 5];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(window.Root, "big.bin"), bytes);
            File.WriteAllText(Path.Combine(window.Root, "gone.txt"), "gone");
            window.Type("click Refresh");
            window.WaitFor("  gone.txt");

            window.Type("select big.bin");
            window.Type("click Download");
            string downloaded = Path.Combine(TestHome.Folder, "Downloads", "big.bin");
            window.WaitFor($"big.bin: done ({downloaded})");
            Assert.Equal(bytes, File.ReadAllBytes(downloaded));

            // Deleted after the refresh, so gone.txt is still listed and selectable but can no
            // longer be read.
            File.Delete(Path.Combine(window.Root, "gone.txt"));
            window.Type("select gone.txt");
            window.Type("click Download");
            window.WaitFor("gone.txt: failed");
        }

        [Fact]
        public void ThemeChangeSetsTheToolbarImagesAgainOnTheUiThread()
        {
            window.WaitFor("first.txt");
            var items = Eto.Forms.Application.Instance.MainForm.ToolBar.Items;
            var before = items.Select(item => item.Image).ToList();

            // The GTK stand-in throws if a widget is changed off its UI thread, as GTK forbids it.
            global::Helper.onThemechange.Invoke(null);

            // Zip pairs each item with its earlier image; NotSame shows that every image object
            // was replaced.
            Assert.All(items.Zip(before), pair => Assert.NotSame(pair.Second, pair.First.Image));
            Assert.All(items, item => Assert.NotNull(item.Image));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cloudtoid.Interprocess;
using FileQuickie.CoreTypes;
using FileQuickie.Updater;
using Microsoft.FSharp.Core;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using Shared;
using Thoth.Json.Net;
using Xunit;
using static FileQuickie.CoreTypes.IPCTypes;

namespace FileQuickie.Tests
{
    /// <summary>The service runs alone: its IPC server reads the one announcement queue, tmsl.</summary>
    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection { }

    [Collection("service")]
    public class ServiceTests
    {
        static readonly FSharpOption<ExtraCoders> Extra = FSharpOption<ExtraCoders>.Some(Config.extra);
        static readonly string Root = Path.Combine(TestHome.Folder, "FileQuickie");

        /// <summary>An app server on 127.0.0.1: 200 for every GET and a token for every sign-in.</summary>
        static HttpListener AppServer(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                    try
                    {
                        HttpListenerResponse response = listener.GetContext().Response;
                        response.OutputStream.Write(Encoding.UTF8.GetBytes("token-1"));
                        response.Close();
                    }
                    catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static string FreeUrl()
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            int free = ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            return $"http://127.0.0.1:{free}/";
        }

        /// <summary>Runs the executable with --service; its output lines gather in the builder.</summary>
        static Process StartService(string url, StringBuilder output)
        {
            var start = new ProcessStartInfo("dotnet", $"exec {Path.Combine(AppContext.BaseDirectory, "FileQuickie.dll")} --service")
            { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["FILEQUICKIE_APP_URL"] = url;
            start.Environment["FILEQUICKIE_DOWNLOADS_URL"] = url;
            Process service = Process.Start(start);
            service.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            return service;
        }

        static void WaitFor(StringBuilder output, params string[] lines)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(40); Thread.Sleep(50))
                lock (output)
                    if (lines.All(output.ToString().Contains))
                        return;
            throw new TimeoutException($"Never printed {string.Join(", ", lines)}:\n{output}");
        }

        static void Stop(Process service)
        {
            Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
            if (!service.WaitForExit(20000))
                service.Kill(true);
            service.WaitForExit();
        }

        [Fact]
        public void ServiceWaitsForTheAppServerStartsMountsAndStopsOnSigterm()
        {
            string url = FreeUrl();
            var output = new StringBuilder();
            Process service = StartService(url, output);
            try
            {
                WaitFor(output, "Waiting for internet connection...");
                using HttpListener appServer = AppServer(url);
                WaitFor(output, "Internet connection established.", "Starting server", "Server listening", "Drive mounted on");
                Assert.True(Directory.Exists(Path.Combine(TestHome.Folder, "FileQuickieDrive")));
                Stop(service);
                WaitFor(output, "Stopping Core", "Stopped", "Unmounting", "Unmounted");
            }
            finally
            {
                if (!service.HasExited)
                    service.Kill(true);
            }
        }

        /// <summary>A window's side of the queues: announce on tmsl, call on tmc-, read answers on tms-.</summary>
        sealed class Window : IDisposable
        {
            readonly QueueFactory factory = new QueueFactory();
            readonly IPublisher calls;
            readonly ISubscriber answers;
            internal readonly List<IPCServerMessage> Events = new List<IPCServerMessage>();

            internal Window()
            {
                Guid id = Guid.NewGuid();
                string group = id.ToString().Split('-')[0];
                answers = factory.CreateSubscriber(new QueueOptions($"tms-{group}", 1L << 28));
                calls = factory.CreatePublisher(new QueueOptions($"tmc-{group}", 1L << 28));
                factory.CreatePublisher(new QueueOptions("tmsl", 1048576L)).TryEnqueue(id.ToByteArray());
            }

            internal static T Decode<T>(string json) => ServiceUpdater.DecodeOrFail<T>(json, json);

            internal void Send(IPCClientMessage message) =>
                calls.TryEnqueue(Encoding.UTF8.GetBytes(Encode.Auto.toString(0, message, null, Extra, null)));

            /// <summary>Calls and waits for the answer to this call, keeping the Events seen meanwhile.</summary>
            internal IPCServerMessage Call(Guid id, string property, string func, string args)
            {
                Send(IPCClientMessage.NewFunc(id, property, func, args));
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                while (true)
                {
                    var answer = Decode<IPCServerMessage>(Encoding.UTF8.GetString(answers.Dequeue(timeout.Token).Span));
                    if (answer is IPCServerMessage.FuncSuccess s && s.Item1 == id || answer is IPCServerMessage.FuncSuccessStream t && t.Item1 == id)
                        return answer;
                    Events.Add(answer);
                }
            }

            internal static string Json<T>(T value) => Encode.Auto.toString(0, value, null, Extra, null);

            public void Dispose()
            {
                Send(IPCClientMessage.Disconnect);
                answers.Dispose();
            }
        }

        [Fact]
        public void AnnouncedWindowGetsASessionTheEventsOfAnUpdatePagesAndAStream()
        {
            string folder = "/ipc-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Root + folder);
            for (int i = 0; i < 5; i++)
                File.WriteAllText(Root + folder + $"/f{i}.txt", new string('x', 70000 + i));
            string url = FreeUrl();
            using HttpListener appServer = AppServer(url);
            var output = new StringBuilder();
            Process service = StartService(url, output);
            try
            {
                WaitFor(output, "Server listening");
                using (var window = new Window())
                {
                    var login = (IPCServerMessage.FuncSuccess)window.Call(Guid.NewGuid(), "Core", "LoginAttempt", Window.Json(new LoginModel("ada@example.com", "pw")));
                    Assert.Equal("token-1", Window.Decode<string>(login.Item2));
                    Assert.Contains(window.Events, e => e is IPCServerMessage.Events ev && ev.Item2.IsLoggedIn
                        && ev.Item1.Account.Value == "ada@example.com");

                    window.Call(Guid.NewGuid(), "Storage", "Set", Window.Json(Tuple.Create("Color", "teal")));
                    Assert.Equal("teal", Window.Decode<string>(((IPCServerMessage.FuncSuccess)window.Call(Guid.NewGuid(), "Storage", "Get", Window.Json("Color"))).Item2));
                    var info = (IPCServerMessage.FuncSuccess)window.Call(Guid.NewGuid(), "Peer:" + Environment.MachineName, "GetEntryInfo", Window.Json(folder));
                    Assert.True(Window.Decode<FSharpOption<EntryMetadata>>(info.Item2).Value.IsDirectory);

                    // The same call again answers the next page; an empty page ends the listing.
                    Guid listing = Guid.NewGuid();
                    string args = Window.Json(Tuple.Create(folder, FSharpOption<int>.Some(2), (FSharpOption<string>)null, (FSharpOption<string>)null, (FSharpOption<bool>)null, (FSharpOption<bool>)null));
                    var sizes = new List<int>();
                    for (int n = -1; n != 0;)
                    {
                        var page = (IPCServerMessage.FuncSuccess)window.Call(listing, "VFS", "EnumerateEntries", args);
                        sizes.Add(n = Window.Decode<Tuple<string, EntryMetadata>[]>(page.Item2).Length);
                    }
                    Assert.Equal(new[] { 2, 2, 1, 0 }, sizes);

                    var opened = (IPCServerMessage.FuncSuccessStream)window.Call(Guid.NewGuid(), "VFS", "OpenFile", Window.Json(Tuple.Create(folder + "/f1.txt", false, false, false)));
                    string group = opened.Item2.ToString().Split('-')[0];
                    var factory = new QueueFactory();
                    using ISubscriber replies = factory.CreateSubscriber(new QueueOptions($"tmss-{group}", 1L << 28));
                    IPublisher requests = factory.CreatePublisher(new QueueOptions($"tmcs-{group}", 1L << 28));
                    requests.TryEnqueue(new byte[] { 0 }.Concat(BitConverter.GetBytes(100000)).ToArray());
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    Assert.Equal(new byte[] { 0 }, replies.Dequeue(timeout.Token).ToArray());
                    int count = BitConverter.ToInt32(replies.Dequeue(timeout.Token).Span);
                    byte[] chunk = replies.Dequeue(timeout.Token).ToArray();
                    Assert.Equal(Config.chunkSize, count);
                    Assert.All(chunk.Take(count), b => Assert.Equal((byte)'x', b));
                    requests.TryEnqueue(new byte[] { 4 });
                }
                WaitFor(output, "Client disconnected");
            }
            finally
            {
                Stop(service);
            }
        }

        static (FileQuickieFileSystem drive, string folder) Drive()
        {
            var deps = new CoreTypes.Dependencies(ServiceUpdater.MachineNameProvider.Instance, Storage.userStorage(), ServiceUpdater.FileSystemFactory.Instance,
                ServiceUpdater.EmptyString.Instance, ServiceUpdater.IgnoreNotification.Instance);
            var core = CoreClient.createCoreClient(deps, ServiceUpdater.InitFunction.InitInstance, ServiceUpdater.UpdateFunction.UpdateInstance, ServiceUpdater.DisposeFunction.DisposeInstance);
            string folder = "/drive-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Root + folder + "/sub");
            return (new FileQuickieFileSystem(core), folder);
        }

        static Stat GetAttr(FileQuickieFileSystem drive, string path)
        {
            Assert.Equal((Errno)0, drive.OnGetPathStatus(path, out Stat stat));
            return stat;
        }

        static string[] ReadDir(FileQuickieFileSystem drive, string path)
        {
            Assert.Equal((Errno)0, drive.OnReadDirectory(path, new OpenedPathInfo(), out IEnumerable<DirectoryEntry> entries));
            return entries.Select(e => e.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DriveCreatesWritesReadsBackInPiecesAndMovesAndRemoves()
        {
            var (drive, dir) = Drive();
            byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
            var created = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnCreateHandle(dir + "/big.bin", created, FilePermissions.DEFFILEMODE));
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/big.bin", created, content[..6000], 0, out _));
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/big.bin", created, content[6000..], 6000, out _));
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/big.bin", created));
            Assert.Equal(10000, GetAttr(drive, dir + "/big.bin").st_size);
            Assert.Equal(FilePermissions.S_IFDIR, GetAttr(drive, dir + "/sub").st_mode & FilePermissions.S_IFMT);

            var opened = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnOpenHandle(dir + "/big.bin", opened));
            var read = new List<byte>();
            for (int offset = 8192; offset >= 0; offset -= 4096)
            {
                var buffer = new byte[4096];
                Assert.Equal((Errno)0, drive.OnReadHandle(dir + "/big.bin", opened, buffer, offset, out int n));
                read.InsertRange(0, buffer.Take(n));
            }
            Assert.Equal(content, read);
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/big.bin", opened));
            Assert.Empty(drive.handles);

            Assert.Equal((Errno)0, drive.OnCreateDirectory(dir + "/photos", FilePermissions.ACCESSPERMS));
            Assert.Equal((Errno)0, drive.OnRenamePath(dir + "/big.bin", dir + "/photos/big.bin"));
            Assert.Equal(new[] { "photos", "sub" }, ReadDir(drive, dir));
            Assert.Equal(new[] { "big.bin" }, ReadDir(drive, dir + "/photos"));
            Assert.Equal((Errno)0, drive.OnRemoveFile(dir + "/photos/big.bin"));
            Assert.Equal((Errno)0, drive.OnRemoveDirectory(dir + "/photos"));
            Assert.Equal(new[] { "sub" }, ReadDir(drive, dir));
        }

        [Fact]
        public void GetAttrOfAMissingPathIsEnoentAlsoRightAfterItsListingWasCached()
        {
            var (drive, dir) = Drive();
            File.WriteAllText(Root + dir + "/a.txt", "a");
            Assert.Equal(Errno.ENOENT, drive.OnGetPathStatus(dir + "/missing.txt", out _));
            Assert.Equal(new[] { "a.txt", "sub" }, ReadDir(drive, dir));
            Assert.Equal(1, GetAttr(drive, dir + "/a.txt").st_size);
            Assert.Equal((Errno)0, drive.OnRenamePath(dir + "/a.txt", dir + "/b.txt"));
            Assert.Equal(Errno.ENOENT, drive.OnGetPathStatus(dir + "/a.txt", out _));
            Assert.Equal(Errno.ENOENT, drive.OnRemoveFile(dir + "/a.txt"));
        }

        [Fact]
        public void WriteThroughAnOpenHandleLandsAtItsOffsetAndGetAttrSeesTheNewSize()
        {
            var (drive, dir) = Drive();
            File.WriteAllText(Root + dir + "/c.txt", "0123456789");
            Assert.Equal(10, GetAttr(drive, dir + "/c.txt").st_size);
            var opened = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnOpenHandle(dir + "/c.txt", opened));
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/c.txt", opened, Encoding.ASCII.GetBytes("ab"), 4, out _));
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/c.txt", opened, Encoding.ASCII.GetBytes("XYZ"), 10, out _));
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/c.txt", opened));
            Assert.Equal("0123ab6789XYZ", File.ReadAllText(Root + dir + "/c.txt"));
            Assert.Equal(13, GetAttr(drive, dir + "/c.txt").st_size);
        }
    }
}

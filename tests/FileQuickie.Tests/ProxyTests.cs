/*
 * Drives the window's core-client proxy against the service running in this test process, over the
 * interprocess queues. It covers sign-in, storage, the peer API, the virtual file system, streams
 * and sessions. Each test connects and disposes its own proxy, and Folder gives each test a fresh,
 * uniquely named folder, so the tests share the service but no files. Paths given to the proxy
 * start with "/" and map onto service.Root on disk, so assertions can check the real files
 * directly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using Cloudtoid.Interprocess;
using EtoApp;
using FileQuickie.CoreTypes;
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using static FileQuickie.Tests.CoreTests;

namespace FileQuickie.Tests
{
    /// <summary>The window's proxy, as Program.cs makes it, against the running service over the real queues.</summary>
    [Collection("service")]
    public class ProxyTests
    {
        /// <summary>
        /// Shared by every test in the "service" collection; xUnit passes the same instance to each
        /// test class's constructor.
        /// </summary>
        readonly RunningService service;

        public ProxyTests(RunningService service) => this.service = service;

        /// <summary>
        /// Built as the window builds it; the function given answers the downloads folder
        /// "/downloads" whatever its unit argument, and each call opens a new client that the
        /// caller must dispose.
        /// </summary>
        static ICoreClient<CoreModel, CoreMsg> Connect() => App.createCoreClientProxy(FuncConvert.FromFunc<Unit, string>(_ => "/downloads"));

        /// <summary>
        /// Makes a random folder under the service root holding f000.txt, f001.txt and so on, each
        /// of size 'x' characters. It returns the folder as the service sees it: Folder(3) gives
        /// "/proxy-&lt;hex&gt;" with three 3-byte files, and the D3 format keeps names in numeric
        /// order by name.
        /// </summary>
        string Folder(int files, int size = 3)
        {
            string name = "proxy-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(service.Root, name));
            for (int i = 0; i < files; i++)
                File.WriteAllText(Path.Combine(service.Root, name, $"f{i:D3}.txt"), new string('x', size));
            return "/" + name;
        }

        /// <summary>
        /// Polls every 20 ms and fails the test after 30 seconds.
        /// </summary>
        static void Eventually(Func<bool> condition) => RunningService.Eventually(condition, 30, () => "Never happened");

        [Fact]
        public void SignInAnswersTheRightCallbackAndTheModelAndStorageFollow()
        {
            using var proxy = Connect();
            // Connecting alone already fills the model with this machine as a peer.
            Assert.Contains(Environment.MachineName, proxy.Model.Peers.Keys);
            var changed = new BlockingCollection<CoreModel>();
            // Keeps the second model of each event so the loop below can block, with a timeout,
            // until one carries the account.
            proxy.Events.Subscribe(new Observer<Tuple<CoreModel, CoreModel, CoreMsg>>(e => changed.Add(e.Item2)));

            // Turns the attempt's two callbacks into one task: the first completes it with null,
            // the second with the string it is given, the token.
            Task<string> Login(string email, string password)
            {
                var answer = new TaskCompletionSource<string>();
                proxy.Dispatch(CoreMsg.NewLoginAttempt(new LoginModel(email, password),
                    FuncConvert.FromAction(() => answer.SetResult(null)), FuncConvert.FromAction<string>(answer.SetResult)));
                return answer.Task;
            }

            // A wrong password and empty credentials both end in the null callback.
            Assert.Null(Login("ada@example.com", "wrong").Result);
            Assert.Null(Login("", "").Result);
            string token = Login("ada@example.com", "lovelace").Result;
            // Only the right pair yields a token, 32 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{32}$", token);
            // Every message raises Events; the sign-in's own shows the account.
            CoreModel model;
            // The failed attempts' events come first and have no account, so they are skipped;
            // each wait fails after 30 seconds.
            do Assert.True(changed.TryTake(out model, TimeSpan.FromSeconds(30)));
            while (model.Account == null);
            Assert.Equal("ada@example.com", model.Account.Value);
            // The proxy's own model follows too, not only the event stream.
            Assert.Equal("ada@example.com", proxy.Model.Account.Value);
            // The token is saved in the user storage file under the test HOME's config folder, a
            // flat JSON object of strings with key Token.
            string stored = File.ReadAllText(Path.Combine(TestHome.Folder, ".config", "FileQuickie", "storage.json"));
            Assert.Equal(token, JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(stored)["Token"]);
        }

        [Fact]
        public void StorageSetGetAndClearReachTheService()
        {
            using var first = Connect();
            // Two proxies on one service: a value set through the first must be read through the
            // second.
            using var second = Connect();
            StringStorage storage = first.Model.Dependencies.Storage;
            // Set is a curried F# function of key then value; InvokeFast applies both in one call.
            FSharpFunc<string, string>.InvokeFast(storage.Set, "Colour", "teal");
            Assert.Equal("teal", second.Model.Dependencies.Storage.Get.Invoke("Colour"));
            // Clear takes unit, passed as null from C#; afterwards Get answers null for the key.
            storage.Clear.Invoke(null);
            Assert.Null(second.Model.Dependencies.Storage.Get.Invoke("Colour"));
        }

        [Fact]
        public void PeerApiAnswersThroughTheService()
        {
            using var proxy = Connect();
            // The local machine's peer, present since connecting, carries the API whose calls
            // travel through the service.
            PeerApi api = proxy.Model.Peers[Environment.MachineName].Api;
            string dir = Folder(3);
            Run(api.Ping.Invoke(null));
            // With three files, page 1 of size 2 holds only f002.txt, so pages count from zero
            // over entries sorted by name.
            var page = Run(api.ListEntries.Invoke(Tuple.Create(1, 2, dir, "", "name", false, false)));
            Assert.Equal(dir + "/f002.txt", page.Single().Item1);
            // GetEntryInfo answers an option: Value for an existing path, null for a missing one.
            Assert.Equal(3L, Run(api.GetEntryInfo.Invoke(dir + "/f000.txt")).Value.Size);
            Assert.True(Run(api.GetEntryInfo.Invoke(dir)).Value.IsDirectory);
            Assert.Null(Run(api.GetEntryInfo.Invoke(dir + "/missing")));
            Assert.True(Run(api.PathOperations.Invoke(PeerPathOperations.NewCreateFolder(dir + "/sub"))));
            // Deleting a missing path answers false rather than throwing.
            Assert.False(Run(api.PathOperations.Invoke(PeerPathOperations.NewDelete(dir + "/missing"))));
            // The third item of the share answer is a list headed by this machine.
            Assert.Equal(Environment.MachineName, Run(api.SharePath.Invoke(dir)).Item3.Head.Name);
        }

        [Fact]
        public void VfsCallsAndPagedListingsReachTheService()
        {
            using var proxy = Connect();
            IFileSystem vfs = proxy.Model.VFS;
            string dir = Folder(5);
            Run(vfs.CreateDirectory(dir + "/sub"));
            Run(vfs.CreateFile(dir + "/new.txt"));
            Assert.True(Run(vfs.DirectoryExists(dir + "/sub")));
            Assert.True(Run(vfs.FileExists(dir + "/new.txt")));
            Assert.Equal(3L, Run(vfs.GetFileMetadata(dir + "/f001.txt")).Size);
            Run(vfs.MoveFile(dir + "/new.txt", dir + "/sub/moved.txt"));
            // dir starts with "/", so it is trimmed first; otherwise Path.Combine would drop
            // service.Root.
            Assert.True(File.Exists(Path.Combine(service.Root, dir.TrimStart('/'), "sub", "moved.txt")));
            // Deleting the folder also removes the file moved into it.
            Run(vfs.Delete(dir + "/sub"));
            Assert.False(Run(vfs.DirectoryExists(dir + "/sub")));

            // Pages of two: both listings run at once, each gives its own folder's entries once.
            string other = Folder(3);
            // With pages of two, the five-file folder takes three pages and the three-file folder
            // two.
            FSharpOption<int> two = FSharpOption<int>.Some(2);
            // Each listing runs on its own task, so both page streams are in flight together over
            // one proxy; the four nulls give no value for the remaining arguments.
            var listings = new[] { dir, other }.Select(path => Task.Run(() => Run(AsyncSeq.toArrayAsync(vfs.EnumerateEntries(path, two, null, null, null, null))))).ToArray();
            // Exact order and count, so a lost, repeated or borrowed entry fails.
            Assert.Equal(Enumerable.Range(0, 5).Select(i => $"{dir}/f{i:D3}.txt"), listings[0].Result.Select(e => e.Item1));
            Assert.Equal(Enumerable.Range(0, 3).Select(i => $"{other}/f{i:D3}.txt"), listings[1].Result.Select(e => e.Item1));
        }

        [Fact]
        public void StreamsReadAndWriteTheFileThroughTheRelay()
        {
            using var proxy = Connect();
            IFileSystem vfs = proxy.Model.VFS;
            string dir = Folder(0);
            // Not a multiple of the chunk size, so the last read returns fewer bytes than the
            // buffer.
            byte[] bytes = new byte[3 * Config.chunkSize + 7];
            // A fixed seed gives the same content on every run.
            new Random(3).NextBytes(bytes);
            string file = Path.Combine(service.Root, dir.TrimStart('/'), "big.bin");
            File.WriteAllBytes(file, bytes);

            var read = new MemoryStream();
            using (IStream stream = Run(vfs.OpenFile(dir + "/big.bin")))
            {
                var buffer = new byte[Config.chunkSize];
                // Reads until ReadAsync answers 0.
                for (int n; (n = Run(stream.ReadAsync(buffer))) > 0;)
                    read.Write(buffer, 0, n);
            }
            Assert.Equal(bytes, read.ToArray());

            string queues = Path.Combine(Path.GetTempPath(), "filequickie-queues");
            // Relay queue folders that existed before opening, so the last check can tell whether
            // this stream's relay left one behind.
            string[] relays = Directory.GetDirectories(queues, "tmcs-*");
            using (IStream stream = Run(vfs.OpenFile(dir + "/big.bin")))
            {
                Run(stream.WriteAsync(new byte[] { 1, 2, 3 }));
                Run(stream.SetLengthAsync(5));
                Run(stream.FlushAsync());
            }
            // Polled, as the change may reach the disk after the calls return.
            Eventually(() => new FileInfo(file).Length == 5);
            // Bytes 1, 2, 3 followed by the original bytes at index 3 and 4; SetLength kept five.
            Assert.Equal(new byte[] { 1, 2, 3 }.Concat(bytes.Skip(3).Take(2)), File.ReadAllBytes(file));
            // Closing the stream ends its relay, and the relay's queue goes with it.
            Eventually(() => Directory.GetDirectories(queues, "tmcs-*").All(relays.Contains));
        }

        [Fact]
        public void AStrayMessageLeavesTheServerListeningAndDisconnectEndsTheSession()
        {
            // Only a 16-byte client id opens a session; anything else is passed over.
            using (IPublisher stray = new QueueFactory().CreatePublisher(new QueueOptions("tmsl", 1048576L)))
                Assert.True(stray.TryEnqueue(new byte[] { 1, 2, 3 }));
            // Copies the keys while holding a lock on the dictionary, so the test reads a
            // consistent snapshot.
            Guid[] Clients()
            {
                lock (service.Service.clients)
                    return service.Service.clients.Keys.ToArray();
            }
            // Sessions already open are left out, so the new one shows up by difference.
            Guid[] before = Clients();
            // Connecting runs with a 30-second limit, so a server stuck on the stray message fails
            // the test instead of hanging it.
            var proxy = Task.Run(Connect).WaitAsync(TimeSpan.FromSeconds(30)).Result;
            Eventually(() => Clients().Except(before).Any());
            // Single also checks that one connect opened exactly one session.
            Guid session = Clients().Except(before).Single();
            proxy.Dispose();
            Eventually(() => !Clients().Contains(session));
        }
    }
}

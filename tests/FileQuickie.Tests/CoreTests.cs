/*
 * Checks the core against a real folder: Start builds a model through CoreState.init with test
 * dependencies, and each test drives that model's VFS or its own peer's API and then looks at the
 * disk under TestHome.Folder. Every test that touches the shared root first makes its own
 * GUID-named folder with Fresh, so tests never see each other's files.
 * StorageIsSharedThroughItsFile and the CoreClient test stand apart: one uses two file stores, the
 * other a client built from plain update functions. Run turns each FSharpAsync into a blocking
 * call so that plain xUnit asserts can follow it.
 */
using System;
using System.IO;
using System.Linq;
using FileQuickie.CoreTypes;
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using FSharp.Control;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Shared;
using Xunit;

namespace FileQuickie.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Both options are passed as null, which F# reads as None, so there is no timeout and no
        /// cancellation token; the call blocks until the computation ends and rethrows what it
        /// throws.
        /// </summary>
        internal static T Run<T>(FSharpAsync<T> computation) => FSharpAsync.RunSynchronously(computation, null, null);

        /// <summary>
        /// The device name is fixed to "test-device", so tests can look up their own peer by that
        /// key; the file system factory wraps any root in FileSystem.FS, and notifications are
        /// dropped.
        /// </summary>
        internal static CoreTypes.Dependencies Deps(string device = "test-device") => new CoreTypes.Dependencies(
            FuncConvert.FromFunc(() => device),
            Storage.userStorage(),
            FuncConvert.FromFunc<string, FSharpOption<IFileSystem>>(root => FSharpOption<IFileSystem>.Some(FileSystem.FS(root, FuncConvert.FromAction(() => { })))),
            FuncConvert.FromFunc(() => Path.Combine(TestHome.Folder, "Downloads")),
            FuncConvert.FromAction<Notification>(_ => { }));

        private static (CoreModel model, string root) Start()
        {
            // Only the model is kept from init's pair; the root returned is the folder that the
            // first test expects init to have created.
            CoreModel model = CoreState.init(Deps()).Item1;
            return (model, Path.Combine(TestHome.Folder, "FileQuickie"));
        }

        /// <summary>
        /// Returns the folder's bare name, with no leading slash, so callers can prefix "/" for a
        /// VFS path or join it to root for a disk path.
        /// </summary>
        private static string Fresh(string root, string prefix)
        {
            string name = prefix + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(root, name));
            return name;
        }

        [Fact]
        public void InitMakesTheRootFolderAndNamesThisDevice()
        {
            var (model, root) = Start();
            Assert.True(Directory.Exists(root));
            Assert.Equal("test-device", model.Peers["test-device"].Name);
            Assert.True(Run(((IFileSystem)model.VFS).DirectoryExists("/")));
        }

        [Fact]
        public void PeerApiListsPagesAndReadsEntries()
        {
            var (model, root) = Start();
            PeerApi api = model.Peers["test-device"].Api;
            string dir = Fresh(root, "list");
            for (int i = 0; i < 5; i++)
                File.WriteAllText(Path.Combine(root, dir, $"f{i}.txt"), new string('x', i));

            Run(api.Ping.Invoke(null));
            // Reading the tuple as page 1 with two entries per page, the five files in name order
            // give skip 1×2 = 2, so f2.txt and f3.txt.
            var page = Run(api.ListEntries.Invoke(Tuple.Create(1, 2, "/" + dir, "", "name", false, false)));
            Assert.Equal(new[] { "f2.txt", "f3.txt" }, page.Select(e => Config.nameFromPath(e.Item1)));
            // Page 3 starts at entry 3×2 = 6, past the five files, so the page is empty rather
            // than an error.
            Assert.Empty(Run(api.ListEntries.Invoke(Tuple.Create(3, 2, "/" + dir, "", "name", false, false))));
            // With the true flag, the first entry must be f4.txt, the only file of 4 bytes, so
            // sorting by size runs largest first.
            var bySize = Run(api.ListEntries.Invoke(Tuple.Create(0, 5, "/" + dir, "f", "size", true, false)));
            Assert.Equal(4L, bySize[0].Item2.Size);

            Assert.Equal(3L, Run(api.GetEntryInfo.Invoke($"/{dir}/f3.txt")).Value.Size);
            Assert.True(Run(api.GetEntryInfo.Invoke("/" + dir)).Value.IsDirectory);
            // A missing path gives None, which C# sees as null.
            Assert.Null(Run(api.GetEntryInfo.Invoke($"/{dir}/missing")));

            var shared = Run(api.SharePath.Invoke("/" + dir));
            Assert.Equal("/" + dir, shared.Item1);
            Assert.NotEqual(Guid.Empty, shared.Item2);
            Assert.Equal("test-device", shared.Item3.Head.Name);
        }

        [Fact]
        public void PeerPathOperationsChangeTheDiskOrAnswerFalse()
        {
            var (model, root) = Start();
            var ops = model.Peers["test-device"].Api.PathOperations;
            string dir = Fresh(root, "ops");
            Assert.True(Run(ops.Invoke(PeerPathOperations.NewCreateFolder($"/{dir}/sub"))));
            Assert.True(Run(ops.Invoke(PeerPathOperations.NewCreateFile($"/{dir}/sub/a.txt"))));
            Assert.True(Run(ops.Invoke(PeerPathOperations.NewMove($"/{dir}/sub/a.txt", $"/{dir}/b.txt"))));
            Assert.True(File.Exists(Path.Combine(root, dir, "b.txt")));
            Assert.True(Run(ops.Invoke(PeerPathOperations.NewDelete($"/{dir}/sub"))));
            Assert.False(Directory.Exists(Path.Combine(root, dir, "sub")));
            // The folder was already deleted above, so this delete finds nothing and answers false
            // instead of throwing.
            Assert.False(Run(ops.Invoke(PeerPathOperations.NewDelete($"/{dir}/sub"))));
            Assert.False(Run(ops.Invoke(PeerPathOperations.NewMove($"/{dir}/none", $"/{dir}/c"))));
        }

        [Fact]
        public void StorageIsSharedThroughItsFile()
        {
            string file = Path.Combine(TestHome.Folder, "storage-" + Guid.NewGuid().ToString("N") + ".json");
            // Two separate stores on one file: a value set through one can only reach the other
            // through the file itself.
            StringStorage first = Storage.fileStorage(file), second = Storage.fileStorage(file);
            FSharpFunc<string, string>.InvokeFast(first.Set, "Token", "abc");
            Assert.Equal("abc", second.Get.Invoke("Token"));
            Assert.Null(second.Get.Invoke("Unknown"));
            // Clearing through the second store also empties what the first store reads.
            second.Clear.Invoke(null);
            Assert.Null(first.Get.Invoke("Token"));
        }

        [Fact]
        public void VfsReadsAndWritesTheDisk()
        {
            var (model, root) = Start();
            IFileSystem vfs = model.VFS;
            string dir = "/" + Fresh(root, "vfs");
            Run(vfs.CreateDirectory(dir + "/sub"));
            Run(vfs.CreateFile(dir + "/a.bin"));
            Assert.True(Run(vfs.FileExists(dir + "/a.bin")));
            Assert.False(Run(vfs.FileExists(dir + "/sub")));

            // The file holds 1 2 3 4 5 after the first write, 1 9 3 4 5 after the write at
            // position 1, and 1 9 3 4 after SetLength(4); a read from position 1 then gives 3
            // bytes, 9 3 4, even though the buffer has room for 8.
            using (IStream stream = Run(vfs.OpenFile(dir + "/a.bin")))
            {
                Run(stream.WriteAsync(new byte[] { 1, 2, 3, 4, 5 }));
                stream.Position = 1;
                Run(stream.WriteAsync(new byte[] { 9 }));
                Run(stream.SetLengthAsync(4));
                Run(stream.FlushAsync());
                stream.Position = 1;
                var buffer = new byte[8];
                Assert.Equal(3, Run(stream.ReadAsync(buffer)));
                Assert.Equal(new byte[] { 9, 3, 4 }, buffer.Take(3));
            }
            Assert.Equal(4L, Run(vfs.GetFileMetadata(dir + "/a.bin")).Size);

            var listing = Run(AsyncSeq.toArrayAsync(vfs.EnumerateEntries(dir, null, null, null, null, FSharpOption<bool>.Some(true))));
            // The assertion expects the folder "sub" ahead of "a.bin", which is not plain name
            // order.
            Assert.Equal(new[] { ("sub", true), ("a.bin", false) }, listing.Select(e => (Config.nameFromPath(e.Item1), e.Item2.IsDirectory)));

            Run(vfs.MoveFile(dir + "/a.bin", dir + "/sub/b.bin"));
            // The leading slash is trimmed so that Path.Combine does not treat the VFS path as
            // rooted and drop root.
            Assert.True(File.Exists(Path.Combine(root, dir.TrimStart('/'), "sub", "b.bin")));
            Run(vfs.Delete(dir + "/sub"));
            Assert.False(Run(vfs.DirectoryExists(dir + "/sub")));
        }

        [Fact]
        public void CoreClientRunsUpdateRaisesEventsAndRunsCommands()
        {
            var disposed = false;
            // init gives model 0; update adds the message to the model, and for a message above 1
            // returns a command that dispatches 1. Dispatch(5) thus gives 0+5 = 5, then the
            // command's 1 gives 6, and 1 starts no further command.
            var client = CoreClient.createCoreClient<string, int, int>(
                "deps",
                FuncConvert.FromFunc<string, Tuple<int, FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>>>(_ => Tuple.Create(0, FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>.Empty)),
                FuncConvert.FromFunc<int, int, Tuple<int, FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>>>((msg, model) =>
                    Tuple.Create(model + msg, msg > 1
                        ? FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>.Cons(FuncConvert.FromAction<FSharpFunc<int, Unit>>(dispatch => dispatch.Invoke(1)), FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>.Empty)
                        : FSharpList<FSharpFunc<FSharpFunc<int, Unit>, Unit>>.Empty)),
                FuncConvert.FromAction<int>(_ => disposed = true));
            var seen = new System.Collections.Generic.List<Tuple<int, int, int>>();
            client.Events.Subscribe(new Observer<Tuple<int, int, int>>(seen.Add));
            client.Dispatch(5);
            Assert.Equal(6, client.Model);
            // Each event is (previous model, new model, message). Both events are already there
            // when Dispatch returns, so the follow-up command ran before the call came back.
            Assert.Equal(new[] { Tuple.Create(0, 5, 5), Tuple.Create(5, 6, 1) }, seen);
            client.Dispose();
            Assert.True(disposed);
        }

        /// <summary>
        /// Adapts a delegate to IObserver for Subscribe; errors and completion are ignored.
        /// </summary>
        internal sealed class Observer<T> : IObserver<T>
        {
            private readonly Action<T> next;
            public Observer(Action<T> next) => this.next = next;
            public void OnNext(T value) => next(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}

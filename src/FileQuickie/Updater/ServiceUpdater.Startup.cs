using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileQuickie.Updater.FuseBridge;
using Cloudtoid.Interprocess;
using FileQuickie.CoreTypes;
using FileQuickie.Dependencies;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Service;
using static FileQuickie.CoreTypes.IPCTypes;
using EntryPair = System.Tuple<string, Shared.EntryMetadata>;
using Sequence = System.Tuple<int, FSharp.Control.IAsyncEnumerable<System.Tuple<string, Shared.EntryMetadata>>>;
using StreamPair = System.Tuple<System.Lazy<Cloudtoid.Interprocess.IPublisher>, System.Lazy<Cloudtoid.Interprocess.ISubscriber>>;

namespace FileQuickie.Updater
{
    internal static partial class ServiceUpdater
    {
        /// <summary>
        /// Gives the updater script copied into the update's temp folder the execute bit
        /// (rwxr-xr-x), so StartUpdaterProcess can start it.
        /// </summary>
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        internal static void MakeExecutable(string path)
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }

        internal sealed partial class AsyncTryWithClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
        }

        /// <summary>
        /// Whatever the start-up throws is printed with its stack trace and handled, so the
        /// service's run ends normally.
        /// </summary>
        internal sealed class ExceptionHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
        {
            internal static readonly ExceptionHandler Instance = new ExceptionHandler();

            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn) => FSharpOption<FSharpAsync<Unit>>.Some(ReportErrorWithMessage(exn));
        }

        internal sealed partial class ExitAfterScriptContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            internal ExitAfterScriptContinuation(FileQuickieService @this)
            {
                this.@this = @this;
            }
        }

        /// <summary>
        /// The service's start: waits for the connection, builds the core client, starts the IPC
        /// server and the hourly update check, then mounts the drive.
        /// </summary>
        internal sealed class StartupSequence : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FileQuickieService FileService;
            public CancellationToken CancelToken;

            internal StartupSequence(FileQuickieService fileService, CancellationToken cancelToken)
            {
                this.FileService = fileService;
                this.CancelToken = cancelToken;
            }

            public override FSharpAsync<Unit> Invoke(Unit _) => FSharpAsync.AwaitTask(RunAsync());

            private async Task RunAsync()
            {
                await FileService.waitForInternet();
                StringStorage storage = Storage.userStorage();
                var dependencies = new CoreTypes.Dependencies(MachineNameProvider.Instance, storage, FileSystemFactory.Instance, EmptyString.Instance, IgnoreNotification.Instance);
                ICoreClient<CoreModel, CoreMsg> coreClient = CoreClient.createCoreClient(dependencies, InitFunction.InitInstance, UpdateFunction.UpdateInstance, DisposeFunction.DisposeInstance);
                // The server blocks on its queue for the life of the process, so it has a thread
                // of its own.
                new Thread(new ServerRunner(FileService, coreClient).Invoke) { IsBackground = true }.Start();
                AppDomain domain = AppDomain.CurrentDomain;
                IObservable<EventArgs> processExit = RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(
                    new AttachProcessExitHandler(domain), new DetachProcessExitHandler(domain), EventHandlerFactory.Instance);
                CommonExtensions.AddToObservable(processExit, new CoreStopHandler(coreClient));
                var timer = new FSharpRef<System.Timers.Timer>(null);
                // UpdateTimerStarter sleeps 30 s before the first check, so it too runs apart.
                new Thread(new UpdateTimerStarter(FileService, storage, timer).Invoke) { IsBackground = true }.Start();
                await new MountLoop(CancelToken, timer, coreClient).Invoke(null);
            }
        }

        internal sealed partial class MountLoop : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Mounts the drive on ~/FileQuickieDrive and serves it until it is unmounted: at
            /// process exit, or when Stop is called.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _)
            {
                var fileService = new FileQuickieFileSystem(coreClient) { MountPoint = Path.Combine(Config.homeFolder(), "FileQuickieDrive") };
                Directory.CreateDirectory(fileService.MountPoint);
                AppDomain domain = AppDomain.CurrentDomain;
                IObservable<EventArgs> processExit = RuntimeHelpers.CreateEvent<EventHandler, EventArgs>(
                    new AttachShutdownHandler(domain), new DetachShutdownHandler(domain), ArgsEventHandlerFactory.Instance);
                CommonExtensions.AddToObservable(processExit, new FileServiceUnmounter(fileService));
                FSharpFunc<Unit, Unit> onCancel = new CancelHandler(coreClient);
                Cancel.Register(() => onCancel.Invoke(null));
                Console.WriteLine("Drive mounted on " + fileService.MountPoint);
                // Start blocks until the drive is unmounted, so it waits on a thread of its own.
                FSharpAsync<Unit> mounted = FSharpAsync.AwaitTask(Task.Factory.StartNew(fileService.Start, TaskCreationOptions.LongRunning));
                return AsyncPrimitives.MakeAsync(new ComputationBinder(mounted, new TimerKeepAlive(timer)));
            }
        }

        internal sealed partial class ClientSession
        {
            /// <summary>
            /// Serves one window: reads its calls on tmc-&lt;first group of its id&gt;, answers on
            /// tms-&lt;same&gt; one call at a time, and ends on Disconnect.
            /// </summary>
            internal void Invoke()
            {
                string group = newClientId.ToString().Split('-')[0];
                IPublisher pServer = factory.CreatePublisher(new QueueOptions($"tms-{group}", 6400L * Config.chunkSize));
                ISubscriber sClient = factory.CreateSubscriber(new QueueOptions($"tmc-{group}", 6400L * Config.chunkSize));
                var streamIds = new Dictionary<Guid, StreamPair>();
                var sequenceIds = new Dictionary<Guid, Sequence>();
                lock (Service.clients)
                    Service.clients[newClientId] = new Tuple<IPublisher, ISubscriber>(pServer, sClient);
                Console.WriteLine($"Client connected: {newClientId}");
                try
                {
                    while (true)
                    {
                        string text = Encoding.Default.GetString(sClient.Dequeue(CancellationToken.None).Span);
                        try
                        {
                            IPCClientMessage message = DecodeOrFail<IPCClientMessage>(text, text);
                            if (!(message is IPCClientMessage.Func func))
                                break;
                            FSharpAsync<object> asyncRes = Call(func, sequenceIds);
                            FSharpAsync<Unit> response = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new DelayedResponse(factory, pServer, streamIds, func.callBackId, asyncRes));
                            FSharpAsync.RunSynchronously(AsyncPrimitives.MakeAsync(new TryWithDefaultHandler(response)), null, null);
                        }
                        catch (Exception e)
                        {
                            // A call that fails gets no answer; the session goes on with the next.
                            ReportFuncError(e);
                        }
                    }
                }
                finally
                {
                    lock (Service.clients)
                        Service.clients.Remove(newClientId);
                    pServer.Dispose();
                    sClient.Dispose();
                    // Each relay sees its stream gone from streamIds and disposes the stream.
                    lock (streamIds)
                    {
                        foreach (StreamPair streams in streamIds.Values)
                            StreamDisposer.Instance.Invoke(streams);
                        streamIds.Clear();
                    }
                    Console.WriteLine($"Client disconnected: {newClientId}");
                }
            }

            private FSharpAsync<object> Call(IPCClientMessage.Func func, Dictionary<Guid, Sequence> sequenceIds)
            {
                string args = func.args;
                if (func.propertyName == "Core" && func.funcName == "Model")
                    return new ResultAsync(coreModelToIPC(coreClient.Model)).Invoke(null);
                // The answer is the token, or null when the sign-in fails.
                if (func.propertyName == "Core" && func.funcName == "LoginAttempt")
                    return AsyncBoxer.Box(FSharpAsync.FromContinuations(new LoginAttemptDispatcher(coreClient, args)));
                if (func.propertyName == "Storage")
                    return new StorageCommand(coreClient, func.funcName, args).Invoke(null);
                if (func.propertyName.StartsWith("Peer:"))
                    return new PeerApiCall(coreClient, func.propertyName, func.funcName, args).Invoke(null);
                if (func.propertyName == "VFS")
                    return CallVfs(func.callBackId, func.funcName, args, sequenceIds);
                throw new ArgumentException($"No call {func.propertyName}.{func.funcName}");
            }

            /// <summary>
            /// args holds the member's parameters as one JSON value: the value itself for one
            /// parameter, else a tuple (an array) of them all, options as null for None.
            /// </summary>
            private FSharpAsync<object> CallVfs(Guid callBackId, string funcName, string args, Dictionary<Guid, Sequence> sequenceIds)
            {
                IFileSystem vfs = coreClient.Model.VFS;
                switch (funcName)
                {
                    case "FileExists":
                        return AsyncBoxer.Box(vfs.FileExists(DecodeOrFail<string>(args, args)));
                    case "DirectoryExists":
                        return AsyncBoxer.Box(vfs.DirectoryExists(DecodeOrFail<string>(args, args)));
                    case "GetFileMetadata":
                        return AsyncBoxer.Box(vfs.GetFileMetadata(DecodeOrFail<string>(args, args)));
                    case "CreateFile":
                        return AsyncBoxer.Box(vfs.CreateFile(DecodeOrFail<string>(args, args)));
                    case "CreateDirectory":
                        return AsyncBoxer.Box(vfs.CreateDirectory(DecodeOrFail<string>(args, args)));
                    case "Delete":
                        return AsyncBoxer.Box(vfs.Delete(DecodeOrFail<string>(args, args)));
                    case "MoveFile":
                        var (from, to) = DecodeOrFail<Tuple<string, string>>(args, args);
                        return AsyncBoxer.Box(vfs.MoveFile(from, to));
                    case "OpenFile":
                        var (path, create, truncate, append) = DecodeOrFail<Tuple<string, bool, bool, bool>>(args, args);
                        return AsyncBoxer.Box(vfs.OpenFile(path, create, truncate, append));
                    case "EnumerateEntries":
                        var e = DecodeOrFail<Tuple<string, FSharpOption<int>, FSharpOption<string>, FSharpOption<string>, FSharpOption<bool>, FSharpOption<bool>>>(args, args);
                        // The first call of an id starts the listing; the same call again answers
                        // its next page.
                        if (!sequenceIds.TryGetValue(callBackId, out Sequence sequence))
                            sequence = new Sequence(0, vfs.EnumerateEntries(e.Item1, e.Item2, e.Item3, e.Item4, e.Item5, e.Item6));
                        object[] values = { e.Item1, e.Item2, e.Item3, e.Item4, e.Item5, e.Item6 };
                        return new FetchPage(sequenceIds, callBackId, values, new FSharpRef<int>(sequence.Item1),
                            new FSharpRef<FSharp.Control.IAsyncEnumerable<EntryPair>>(sequence.Item2)).Invoke(null);
                    default:
                        throw new ArgumentException($"No call VFS.{funcName}");
                }
            }
        }
    }
}

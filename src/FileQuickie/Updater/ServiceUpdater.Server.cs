/*
 * Runs the server side of the service's interprocess link and holds the small function objects
 * that its asynchronous and shutdown code is built from. ServerRunner subscribes the service to
 * core events, then blocks on a shared-memory queue. It reads each 16-byte message as a client id
 * and hands it to a ClientSession on the thread pool. Responses flow through DelayedResponse,
 * which binds a pending result to a ResponseHandler that logs it and then runs the result
 * handling. Other classes adapt curried F# callbacks to EventHandler delegates, attach or detach
 * them on AppDomain.ProcessExit, and dispose the core client, file system or a client's stream
 * pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cloudtoid.Interprocess;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using CoreEvent = System.Tuple<FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreMsg>;
using StreamPair = System.Tuple<System.Lazy<Cloudtoid.Interprocess.IPublisher>, System.Lazy<Cloudtoid.Interprocess.ISubscriber>>;
using FileQuickieService = Service.FileQuickieService;
using FileQuickieFileSystem = Service.FileQuickieFileSystem;

namespace FileQuickie.Updater
{
    using CoreClient = FileQuickie.CoreTypes.ICoreClient<FileQuickie.CoreTypes.CoreModel, FileQuickie.CoreTypes.CoreMsg>;

    internal static partial class ServiceUpdater
    {
        internal sealed partial class ResponseHandler : FSharpFunc<object, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Receives the result of a client's request and echoes it to the console with %A
            /// structural formatting. It returns an async that, once started, runs
            /// HandleResultContinuation with the same factory, publisher, stream table and callback
            /// id. Because of Delay, no handling work happens until the returned async runs.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(object res)
            {
                var format = new PrintfFormat<FSharpFunc<object, Unit>, TextWriter, Unit, Unit, object>("FuncRes: %A");
                PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<object, Unit>>(Console.Out, format).Invoke(res);

                FSharpAsync<Unit> handled = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(
                    new HandleResultContinuation(factory, pServer, streamIds, callBackId, res));
                // The delayed handling is started through TryWithDefaultHandler rather than
                // directly.
                return AsyncPrimitives.MakeAsync<Unit>(new TryWithDefaultHandler(handled));
            }
        }

        /// <summary>
        /// Async step that waits for asyncRes and passes its value to binder, continuing in the
        /// caller's activation, the same as awaiting a result and then calling a function on it.
        /// </summary>
        internal sealed class AsyncBinder : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<object> asyncRes;
            public FSharpFunc<object, FSharpAsync<Unit>> binder;

            internal AsyncBinder(FSharpAsync<object> asyncRes, FSharpFunc<object, FSharpAsync<Unit>> binder)
            {
                this.asyncRes = asyncRes;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, object>(ctxt, asyncRes, binder);
            }
        }

        /// <summary>
        /// Deferred response pipeline for one callback. Nothing is built until Invoke runs; then
        /// asyncRes is awaited and its result is handed to a fresh ResponseHandler.
        /// </summary>
        internal sealed class DelayedResponse : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public QueueFactory factory;
            public IPublisher pServer;
            public Dictionary<Guid, StreamPair> streamIds;
            public Guid callBackId;
            public FSharpAsync<object> asyncRes;

            internal DelayedResponse(QueueFactory factory, IPublisher pServer, Dictionary<Guid, StreamPair> streamIds, Guid callBackId, FSharpAsync<object> asyncRes)
            {
                this.factory = factory;
                this.pServer = pServer;
                this.streamIds = streamIds;
                this.callBackId = callBackId;
                this.asyncRes = asyncRes;
            }

            public override FSharpAsync<Unit> Invoke(Unit _)
            {
                // A new handler on each invocation, carrying this callback's id and stream table.
                var handler = new ResponseHandler(factory, pServer, streamIds, callBackId);
                return AsyncPrimitives.MakeAsync<Unit>(new AsyncBinder(asyncRes, handler));
            }
        }

        internal sealed class StreamDisposer : FSharpFunc<StreamPair, Unit>
        {
            internal StreamDisposer()
            {
            }

            /// <summary>
            /// Reading Value on each Lazy creates that stream if it was never created, so both ends
            /// exist before they are disposed. The publisher is disposed first; if that throws, the
            /// subscriber is left undisposed.
            /// </summary>
            public override Unit Invoke(StreamPair streams)
            {
                Lazy<IPublisher> publisher = streams.Item1;
                Lazy<ISubscriber> subscriber = streams.Item2;
                publisher.Value.Dispose();
                subscriber.Value.Dispose();
                return null;
            }

            /// <summary>
            /// Holds no state, so one shared instance serves every caller.
            /// </summary>
            internal static readonly StreamDisposer Instance = new StreamDisposer();
        }

        internal sealed partial class ClientSession
        {
            public FileQuickieService Service;
            public CoreClient coreClient;
            public QueueFactory factory;
            public Guid newClientId;

            /// <summary>
            /// Captures what one client's session needs: the service, the core client, the server's
            /// QueueFactory shared by all sessions, and the id read from the 16-byte request.
            /// </summary>
            public ClientSession(FileQuickieService service, CoreClient coreClient, QueueFactory factory, Guid newClientId)
            {
                this.Service = service;
                this.coreClient = coreClient;
                this.factory = factory;
                this.newClientId = newClientId;
            }
        }

        internal sealed class ServerRunner
        {
            public FileQuickieService Service;
            public CoreClient coreClient;

            public ServerRunner(FileQuickieService service, CoreClient coreClient)
            {
                this.Service = service;
                this.coreClient = coreClient;
            }

            /// <summary>
            /// Does not return normally. It loops until an exception occurs, which is logged and
            /// then ends the method.
            /// </summary>
            internal void Invoke()
            {
                // Registers BroadcastEvents on the core's event stream before listening, so core
                // events raised from here on reach the service whether or not a client is
                // connected.
                CommonExtensions.AddToObservable<CoreEvent>(coreClient.Events, new BroadcastEvents(Service));

                // A single factory serves the listener and every ClientSession started below.
                var factory = new QueueFactory();
                Console.WriteLine("Starting server");
                // The listening queue is named tmsl and has a capacity of 1048576 bytes (1 MiB); a
                // client has to write its id to a queue with the same name.
                var options = new QueueOptions("tmsl", 1048576L);
                try
                {
                    using ISubscriber subscriber = factory.CreateSubscriber(options);
                    Console.WriteLine("Server listening");
                    while (true)
                    {
                        // Dequeue blocks with no cancellation, so this thread waits here until a
                        // message arrives.
                        ReadOnlyMemory<byte> message = subscriber.Dequeue(CancellationToken.None);
                        // Guid(ReadOnlySpan<byte>) requires exactly 16 bytes: a message of any other
                        // length is no client id and is passed over.
                        if (message.Length != 16)
                            continue;
                        // For example, a Guid that a client writes as its 16 ToByteArray bytes is
                        // read back here as the same Guid.
                        var clientId = new Guid(message.Span);
                        // Each session runs on the thread pool, so the loop returns to Dequeue at
                        // once. The task is not awaited, so a session that throws does not stop
                        // the listener.
                        Task.Run(new Action(new ClientSession(Service, coreClient, factory, clientId).Invoke));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including one while creating the subscriber, ends the server.
                    // It is reported through CoreState.logEvent with its message and stack trace,
                    // and the using block has already disposed the subscriber.
                    CoreState.logEvent.Invoke(Shared.EventType.NewError(ex.Message, ex.StackTrace));
                    Console.WriteLine("Error " + ex.Message);
                }
            }
        }

        internal sealed class CancelHandler : FSharpFunc<Unit, Unit>
        {
            public CoreClient coreClient;

            internal CancelHandler(CoreClient coreClient)
            {
                this.coreClient = coreClient;
            }

            /// <summary>
            /// Takes unit, so it fits a plain callback; each call disposes the core client.
            /// </summary>
            public override Unit Invoke(Unit _)
            {
                Console.WriteLine("Cancelled");
                coreClient.Dispose();
                return null;
            }
        }

        /// <summary>
        /// The add half of an add/remove pair over AppDomain.ProcessExit. Removal only takes effect
        /// if the detach side is given the same delegate instance.
        /// </summary>
        internal sealed class AttachProcessExitHandler : FSharpFunc<EventHandler, Unit>
        {
            public AppDomain eventTarget;

            internal AttachProcessExitHandler(AppDomain eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                eventTarget.ProcessExit += eventDelegate;
                return null;
            }
        }

        internal sealed class DetachProcessExitHandler : FSharpFunc<EventHandler, Unit>
        {
            public AppDomain eventTarget;

            internal DetachProcessExitHandler(AppDomain eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                eventTarget.ProcessExit -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Bridges a curried F# callback, which takes the sender and then the args, to the
        /// two-argument EventHandler shape.
        /// </summary>
        internal sealed class CallbackEventInvoker
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public CallbackEventInvoker(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, EventArgs args)
            {
                // InvokeFast passes both arguments in one call rather than applying them one at a
                // time.
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class EventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal EventHandlerFactory()
            {
            }

            /// <summary>
            /// Each call returns a new delegate, so detaching needs the delegate that was attached,
            /// not a fresh one built from the same callback.
            /// </summary>
            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new CallbackEventInvoker(callback).Invoke);
            }

            internal static readonly EventHandlerFactory Instance = new EventHandlerFactory();
        }

        internal sealed class CoreStopHandler : FSharpFunc<EventArgs, Unit>
        {
            public CoreClient coreClient;

            internal CoreStopHandler(CoreClient coreClient)
            {
                this.coreClient = coreClient;
            }

            /// <summary>
            /// Ignores the args. The console lines on either side of Dispose show whether disposal
            /// finished: "Stopping Core" without "Stopped" means it did not.
            /// </summary>
            public override Unit Invoke(EventArgs args)
            {
                Console.WriteLine("Stopping Core");
                coreClient.Dispose();
                Console.WriteLine("Stopped");
                return null;
            }
        }

        /// <summary>
        /// Hooks ProcessExit just like AttachProcessExitHandler, so handlers added here also run at
        /// process exit.
        /// </summary>
        internal sealed class AttachShutdownHandler : FSharpFunc<EventHandler, Unit>
        {
            public AppDomain eventTarget;

            internal AttachShutdownHandler(AppDomain eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                eventTarget.ProcessExit += eventDelegate;
                return null;
            }
        }

        internal sealed class DetachShutdownHandler : FSharpFunc<EventHandler, Unit>
        {
            public AppDomain eventTarget;

            internal DetachShutdownHandler(AppDomain eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                eventTarget.ProcessExit -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Performs the same adaptation as CallbackEventInvoker, as a separate class that
        /// ArgsEventHandlerFactory uses.
        /// </summary>
        internal sealed class CallbackArgsInvoker
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public CallbackArgsInvoker(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, EventArgs args)
            {
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        internal sealed class ArgsEventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal ArgsEventHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new CallbackArgsInvoker(callback).Invoke);
            }

            internal static readonly ArgsEventHandlerFactory Instance = new ArgsEventHandlerFactory();
        }

        internal sealed class FileServiceUnmounter : FSharpFunc<EventArgs, Unit>
        {
            public FileQuickieFileSystem FileService;

            internal FileServiceUnmounter(FileQuickieFileSystem fileService)
            {
                this.FileService = fileService;
            }

            /// <summary>
            /// Disposes the mounted file system when the event fires; like CoreStopHandler, it
            /// ignores the args.
            /// </summary>
            public override Unit Invoke(EventArgs args)
            {
                Console.WriteLine("Unmounting");
                FileService.Dispose();
                Console.WriteLine("Unmounted");
                return null;
            }
        }

        /// <summary>
        /// Async step that keeps the timer referenced, so the garbage collector cannot reclaim it
        /// before this step runs.
        /// </summary>
        internal sealed class TimerKeepAlive : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public FSharpRef<System.Timers.Timer> timer;

            internal TimerKeepAlive(FSharpRef<System.Timers.Timer> timer)
            {
                this.timer = timer;
            }

            public override FSharpAsync<Unit> Invoke(Unit _)
            {
                // The timer is read through the ref cell when the step runs, so whichever timer
                // the cell holds at that moment is kept alive. Zero returns an already completed
                // unit async.
                GC.KeepAlive(timer.Value);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        /// <summary>
        /// Sequencing step that starts computation and, once it completes, runs binder with its
        /// unit result in the same activation.
        /// </summary>
        internal sealed class ComputationBinder : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            internal ComputationBinder(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
            {
                return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
            }
        }

        internal sealed partial class MountLoop : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// The timer sits in a ref cell, so replacing it is seen by every holder of the cell,
            /// including TimerKeepAlive.
            /// </summary>
            public CancellationToken Cancel;
            public FSharpRef<System.Timers.Timer> timer;
            public CoreClient coreClient;

            internal MountLoop(CancellationToken cancel, FSharpRef<System.Timers.Timer> timer, CoreClient coreClient)
            {
                this.Cancel = cancel;
                this.timer = timer;
                this.coreClient = coreClient;
            }
        }
    }
}

/*
 * Serves the results of remote calls: an IStream result is relayed over a fresh pair of
 * interprocess queues, and any other result is sent back as JSON. HandleResultContinuation picks
 * the path. For a stream, RegisterStreamContinuation records the queue pair in the shared
 * streamIds map, starts RelayContext on a pool task and sends the stream id to the caller.
 * RelayContext then dequeues client requests and turns each one into a small async workflow built
 * from these closure classes, running them one at a time. The relay keeps going while its id stays
 * in streamIds; when it stops, it removes the id, disposes the stream and releases the queues.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Cloudtoid.Interprocess;
using FileQuickie;
using static FileQuickie.CoreTypes.IPCTypes;
using FileQuickie.Streams;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Thoth.Json.Net;

namespace FileQuickie.Updater;

internal static partial class ServiceUpdater
{
    internal sealed partial class DelayedWrite : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        [DebuggerNonUserCode]
        internal DelayedWrite(IStream stream, Lazy<IPublisher> pStreamServer, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            // Delay keeps the write from running until the returned async is started, and the
            // try/with wrapper gets the same server publisher so it can answer on it.
            var computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new WritePayloadWorkflow(stream, pStreamServer, msg));
            return AsyncPrimitives.MakeAsync(new TryWithWriteErrorSignal(pStreamServer, computation));
        }
    }

    [Serializable]
    internal sealed class WriteChunkContinuation : FSharpFunc<int, FSharpAsync<Unit>>
    {
        public Lazy<IPublisher> pStreamServer;

        public ArrayPool<byte> arrayPool;

        public byte[] buffer;

        [DebuggerNonUserCode]
        internal WriteChunkContinuation(Lazy<IPublisher> pStreamServer, ArrayPool<byte> arrayPool, byte[] buffer)
        {
            this.pStreamServer = pStreamServer;
            this.arrayPool = arrayPool;
            this.buffer = buffer;
        }

        public override FSharpAsync<Unit> Invoke(int read)
        {
            // The reply goes out as three messages in this order: a status byte of 0, the
            // four-byte read count in machine byte order, then the buffer.
            pStreamServer.Value.TryEnqueue(new byte[1]);
            pStreamServer.Value.TryEnqueue(BitConverter.GetBytes(read));
            // The whole rented array is sent. Rent can return an array longer than numBytes, and
            // the read may fill fewer bytes than requested, so only the preceding count tells the
            // client how many bytes are valid.
            pStreamServer.Value.TryEnqueue(buffer);
            // The buffer goes back to the pool only after it has been enqueued.
            arrayPool.Return(buffer);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    [Serializable]
    internal sealed class BindReadCount : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<int> computation;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<int, FSharpAsync<Unit>> binder;

        [DebuggerNonUserCode]
        internal BindReadCount(FSharpAsync<int> computation, FSharpFunc<int, FSharpAsync<Unit>> binder)
        {
            this.computation = computation;
            this.binder = binder;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
        {
            // Runs the read first and passes the byte count it returns to the binder, which is
            // WriteChunkContinuation.
            return AsyncPrimitives.Bind(ctxt, computation, binder);
        }
    }

    [Serializable]
    internal sealed class ReadChunkWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;

        public Lazy<IPublisher> pStreamServer;

        public ArrayPool<byte> arrayPool;

        public ReadOnlyMemory<byte> msg;

        [DebuggerNonUserCode]
        internal ReadChunkWorkflow(IStream stream, Lazy<IPublisher> pStreamServer, ArrayPool<byte> arrayPool, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.arrayPool = arrayPool;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            // Skips the opcode byte. ToInt32 reads the next four bytes; a request shorter than
            // five bytes makes it throw, which the enclosing try/with turns into a failure reply.
            var lengthBytes = msg.Span.Slice(1);
            int numBytes = BitConverter.ToInt32(lengthBytes);
            // This throw happens inside the delayed workflow, so TryWithErrorHandler answers with
            // a 1 byte and the relay loop keeps running.
            if (numBytes < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numBytes));
            }
            // Caps a single read at Config.chunkSize. For example, a request for chunkSize + 1
            // bytes reads at most chunkSize, and the client sees the smaller count in the reply.
            numBytes = Math.Min(numBytes, Config.chunkSize);
            // Rent returns an array of at least numBytes, so the Memory below limits the read to
            // exactly numBytes.
            byte[] buffer = arrayPool.Rent(numBytes);
            FSharpAsync<int> computation = stream.ReadAsync(new Memory<byte>(buffer, 0, numBytes));

            FSharpFunc<int, FSharpAsync<Unit>> binder = new WriteChunkContinuation(pStreamServer, arrayPool, buffer);

            return AsyncPrimitives.MakeAsync(new BindReadCount(computation, binder));
        }
    }

    [Serializable]
    internal sealed class ReadErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
    {
        public Lazy<IPublisher> pStreamServer;

        [DebuggerNonUserCode]
        internal ReadErrorHandler(Lazy<IPublisher> pStreamServer)
        {
            this.pStreamServer = pStreamServer;
        }

        public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn)
        {
            // Any read failure, including a bad count, is answered with the single byte 1 instead
            // of the 0-count-data sequence.
            pStreamServer.Value.TryEnqueue(new byte[1] { 1 });
            // Returning Some with an empty async marks the exception as handled, so
            // RunSynchronously in the relay loop does not rethrow it.
            return FSharpOption<FSharpAsync<Unit>>.Some(ExtraTopLevelOperators.DefaultAsyncBuilder.Zero());
        }
    }

    [Serializable]
    internal sealed class TryWithErrorHandler : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
        public Lazy<IPublisher> pStreamServer;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation;

        [DebuggerNonUserCode]
        internal TryWithErrorHandler(Lazy<IPublisher> pStreamServer, FSharpAsync<Unit> computation)
        {
            this.pStreamServer = pStreamServer;
            this.computation = computation;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
        {
            // A new ReadErrorHandler is built on each run and bound to this stream's server
            // publisher.
            return AsyncPrimitives.TryWith(ctxt, computation, new ReadErrorHandler(pStreamServer));
        }
    }

    [Serializable]
    internal sealed class ReadAndRelayWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IStream stream;

        public Lazy<IPublisher> pStreamServer;

        public ArrayPool<byte> arrayPool;

        public ReadOnlyMemory<byte> msg;

        [DebuggerNonUserCode]
        internal ReadAndRelayWorkflow(IStream stream, Lazy<IPublisher> pStreamServer, ArrayPool<byte> arrayPool, ReadOnlyMemory<byte> msg)
        {
            this.stream = stream;
            this.pStreamServer = pStreamServer;
            this.arrayPool = arrayPool;
            this.msg = msg;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            FSharpAsync<Unit> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ReadChunkWorkflow(stream, pStreamServer, arrayPool, msg));
            return AsyncPrimitives.MakeAsync(new TryWithErrorHandler(pStreamServer, computation));
        }
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    [SpecialName]
    [CompilationMapping(SourceConstructFlags.Closure)]
    internal sealed class RelayContext
    {
        /// <summary>
        /// Shared registry of open streams, keyed by stream id. Every access in this class locks on
        /// the dictionary itself.
        /// </summary>
        public Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds;

        public IStream stream;

        public Guid streamId;

        public Lazy<IPublisher> pStreamServer;

        public Lazy<ISubscriber> sStreamClient;

        /// <summary>
        /// Created once per stream in RegisterStreamContinuation, so rented buffers are never
        /// shared between streams.
        /// </summary>
        public ArrayPool<byte> arrayPool;

        public RelayContext(Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds, IStream stream, Guid streamId, Lazy<IPublisher> pStreamServer, Lazy<ISubscriber> sStreamClient, ArrayPool<byte> arrayPool)
        {
            this.streamIds = streamIds;
            this.stream = stream;
            this.streamId = streamId;
            this.pStreamServer = pStreamServer;
            this.sStreamClient = sStreamClient;
            this.arrayPool = arrayPool;
        }

        /// <summary>
        /// Relays one stream until the client closes it or its session ends. The first byte of
        /// each request on tmcs-&lt;id&gt; picks the step: 0 read (an int32 count follows),
        /// 1 write (the payload follows), 2 set length (an int64 follows), 3 flush, 4 close (any
        /// other byte closes too). Close has no reply; the others reply as their workflows write.
        /// </summary>
        internal void Invoke()
        {
            while (true)
            {
                ReadOnlyMemory<byte> msg;
                try
                {
                    // The one-second timeout keeps Dequeue from blocking forever, so the loop
                    // regularly gets to check whether the stream is still registered.
                    using var wait = new System.Threading.CancellationTokenSource(1000);
                    msg = sStreamClient.Value.Dequeue(wait.Token);
                }
                catch (OperationCanceledException)
                {
                    // The session drops its streams from streamIds when it ends.
                    bool open;
                    lock (streamIds)
                        open = streamIds.ContainsKey(streamId);
                    if (open)
                        continue;
                    break;
                }
                // An empty message has no opcode and is treated like the close byte 4.
                FSharpFunc<Unit, FSharpAsync<Unit>> request = (msg.IsEmpty ? (byte)4 : msg.Span[0]) switch
                {
                    0 => new ReadAndRelayWorkflow(stream, pStreamServer, arrayPool, msg),
                    1 => new DelayedWrite(stream, pStreamServer, msg),
                    2 => new DelayedSetLength(stream, pStreamServer, msg),
                    3 => new DelayedFlush(stream, pStreamServer),
                    _ => null,
                };
                // A null request means a close, which ends the loop without sending a reply.
                if (request == null)
                    break;
                // Requests run one after another on this task, so replies reach tmss in the same
                // order the requests arrived.
                FSharpAsync.RunSynchronously(request.Invoke(null), null, null);
            }
            // Cleanup runs on both exits, a close request or a dropped registration. The stream is
            // disposed first, then the id is removed, then StreamDisposer is given the queue pair.
            stream.Dispose();
            lock (streamIds)
                streamIds.Remove(streamId);
            StreamDisposer.Instance.Invoke(new Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>(pStreamServer, sStreamClient));
        }
    }

    [Serializable]
    internal sealed class RegisterStreamContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public IPublisher pServer;

        public Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds;

        public Guid callBackId;

        public IStream stream;

        public Guid streamId;

        public Lazy<IPublisher> pStreamServer;

        public Lazy<ISubscriber> sStreamClient;

        [DebuggerNonUserCode]
        internal RegisterStreamContinuation(IPublisher pServer, Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds, Guid callBackId, IStream stream, Guid streamId, Lazy<IPublisher> pStreamServer, Lazy<ISubscriber> sStreamClient)
        {
            this.pServer = pServer;
            this.streamIds = streamIds;
            this.callBackId = callBackId;
            this.stream = stream;
            this.streamId = streamId;
            this.pStreamServer = pStreamServer;
            this.sStreamClient = sStreamClient;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            // The stream is registered before the relay task starts, so the relay's first timeout
            // check finds its id. Dictionary.Add throws if the id is already present.
            streamIds.Add(streamId, new Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>(pStreamServer, sStreamClient));
            var arrayPool = ArrayPool<byte>.Create();
            // The relay loop runs on its own pool task, so this continuation returns as soon as
            // the success reply is enqueued.
            Task.Run(new Action(new RelayContext(streamIds, stream, streamId, pStreamServer, sStreamClient, arrayPool).Invoke));
            // The reply carries the callback id and the new stream id, which the client needs to
            // connect to the tmss and tmcs queues.
            var success = IPCServerMessage.NewFuncSuccessStream(callBackId, streamId);
            pServer.TryEnqueue(Encoding.Default.GetBytes(Encode.Auto.toString<IPCServerMessage>(4, success, null, FSharpOption<ExtraCoders>.Some(Config.extra), null)));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    [Serializable]
    internal sealed class ReturnRegistration : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation2;

        [DebuggerNonUserCode]
        internal ReturnRegistration(FSharpAsync<Unit> computation2)
        {
            this.computation2 = computation2;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            // Hands back the registration workflow unchanged, so SequenceWorkflow starts it only
            // after queueSetup completes.
            return computation2;
        }
    }

    [Serializable]
    internal sealed class SequenceWorkflow : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation1;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<Unit, FSharpAsync<Unit>> part2;

        [DebuggerNonUserCode]
        internal SequenceWorkflow(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<Unit>> part2)
        {
            this.computation1 = computation1;
            this.part2 = part2;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
        {
            // Runs computation1 to completion, then invokes part2 and runs the workflow it
            // returns.
            return AsyncPrimitives.Bind(ctxt, computation1, part2);
        }
    }

    [Serializable]
    internal sealed class HandleResultContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
    {
        public QueueFactory factory;

        public IPublisher pServer;

        public Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds;

        public Guid callBackId;

        public object res;

        [DebuggerNonUserCode]
        internal HandleResultContinuation(QueueFactory factory, IPublisher pServer, Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds, Guid callBackId, object res)
        {
            this.factory = factory;
            this.pServer = pServer;
            this.streamIds = streamIds;
            this.callBackId = callBackId;
            this.res = res;
        }

        public override FSharpAsync<Unit> Invoke(Unit _)
        {
            // Checks the runtime type of the result, so any object that implements IStream takes
            // the relay path.
            if (res != null && typeof(IStream).IsAssignableFrom(res.GetType()))
            {
                IStream stream = (IStream)res;
                Guid streamId = Guid.NewGuid();
                // Only the first dash-separated group of the Guid, which is eight hex digits, goes
                // into the names. For example, 0c1d2e3f-4a5b-6c7d-8e9f-a0b1c2d3e4f5 gives
                // tmss-0c1d2e3f here and tmcs-0c1d2e3f below.
                string serverQueueName = $"tmss-{streamId.ToString().Split('-')[0]}";
                string clientQueueName = $"tmcs-{streamId.ToString().Split('-')[0]}";
                // Each queue holds 6400 times Config.chunkSize bytes. The long literal makes the
                // product a long, so it cannot overflow int.
                var serverOptions = new QueueOptions(serverQueueName, 6400L * Config.chunkSize);
                var clientOptions = new QueueOptions(clientQueueName, 6400L * Config.chunkSize);
                Lazy<IPublisher> pStreamServer = LazyExtensions.Create(new CreatePublisher(factory, serverOptions));
                Lazy<ISubscriber> sStreamClient = LazyExtensions.Create(new CreateSubscriber(factory, clientOptions));
                FSharpAsync<Unit> queueSetup;
                // On Windows both queues are created right away. Elsewhere each one is created on
                // first use: the subscriber on the relay's first Dequeue, and the publisher on the
                // first reply.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    LazyExtensions.Force(pStreamServer);
                    LazyExtensions.Force(sStreamClient);
                    queueSetup = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    queueSetup = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                var register = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new RegisterStreamContinuation(pServer, streamIds, callBackId, stream, streamId, pStreamServer, sStreamClient));
                // The queue setup step runs first and registration second. ReturnRegistration only
                // hands back the already built registration workflow.
                return AsyncPrimitives.MakeAsync(new SequenceWorkflow(queueSetup, new ReturnRegistration(register)));
            }
            // Non-stream results are encoded with an encoder generated for their runtime type and
            // indented by four spaces, while a null result becomes the literal text null.
            string json = (res != null ? Encode.toString(4, Encode.AutoModule.LowLevel.generateEncoderCached<object>(res.GetType(), null, FSharpOption<ExtraCoders>.Some(Config.extra), null).Invoke(res)) : "null");
            var success = IPCServerMessage.NewFuncSuccess(callBackId, json);
            // The JSON payload is wrapped in a FuncSuccess message and enqueued as bytes in
            // Encoding.Default on the server queue.
            pServer.TryEnqueue(Encoding.Default.GetBytes(Encode.Auto.toString<IPCServerMessage>(4, success, null, FSharpOption<ExtraCoders>.Some(Config.extra), null)));
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }
    }

    [Serializable]
    internal sealed class DefaultErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
    {
        internal static readonly DefaultErrorHandler Instance = new DefaultErrorHandler();

        [DebuggerNonUserCode]
        internal DefaultErrorHandler()
        {
        }

        public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn)
        {
            // Every exception is handled: the workflow from ReportFuncError runs in place of the
            // failed computation.
            return FSharpOption<FSharpAsync<Unit>>.Some(ReportFuncError(exn));
        }
    }

    [Serializable]
    internal sealed class TryWithDefaultHandler : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpAsync<Unit> computation;

        [DebuggerNonUserCode]
        internal TryWithDefaultHandler(FSharpAsync<Unit> computation)
        {
            this.computation = computation;
        }

        public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
        {
            // Uses the shared DefaultErrorHandler instance, so any failure in the wrapped
            // computation is reported through ReportFuncError.
            return AsyncPrimitives.TryWith(ctxt, computation, DefaultErrorHandler.Instance);
        }
    }

    [Serializable]
    internal sealed partial class ResponseHandler : FSharpFunc<object, FSharpAsync<Unit>>
    {
        /// <summary>
        /// Creates the per-stream queues when a call returns an IStream.
        /// </summary>
        public QueueFactory factory;

        public IPublisher pServer;

        /// <summary>
        /// The same registry that RelayContext checks and clears, so streams opened through this
        /// handler share one lifetime record.
        /// </summary>
        public Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds;

        /// <summary>
        /// Identifies the call, so the reply sent on pServer can be matched to its request.
        /// </summary>
        public Guid callBackId;

        [DebuggerNonUserCode]
        internal ResponseHandler(QueueFactory factory, IPublisher pServer, Dictionary<Guid, Tuple<Lazy<IPublisher>, Lazy<ISubscriber>>> streamIds, Guid callBackId)
        {
            this.factory = factory;
            this.pServer = pServer;
            this.streamIds = streamIds;
            this.callBackId = callBackId;
        }
    }
}

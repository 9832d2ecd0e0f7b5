/*
 * Runs stream commands and reports each result as a one-byte reply on a shared interprocess
 * publisher. Flush, set-length and write each follow the same shape. A Delayed* object wraps the
 * work in Delay inside a TryWith step. The work object starts an IStream call and binds it to an
 * object that enqueues 0. The error handler enqueues 1 and returns Some of an empty async, so the
 * failure is absorbed rather than rethrown. Message payloads are read from index 1, skipping the
 * first byte. LoginAttemptDispatcher and the two Create* factories build a login dispatch and
 * queue endpoints from values they hold.
 */
using System;
using System.Buffers.Binary;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using FileQuickie.CoreTypes;
using Shared;

using Cloudtoid.Interprocess;
using FileQuickie.Streams;

namespace FileQuickie.Updater
{
internal static partial class ServiceUpdater
{
  internal sealed partial class SinkWrapper : FSharpFunc<string, Unit>
  {
      /// <summary>
      /// Invoke forwards each token unchanged to the held sink and returns its result.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal SinkWrapper(FSharpFunc<string, Unit> sink)
      {
        this.Sink = sink;
      }
      public override Unit Invoke(string token)
      {
        return Sink.Invoke(token);
      }
  }
  /// <summary>
  /// Function object for a login attempt: it is given a tuple of success, error and cancellation
  /// continuations, and it dispatches a LoginAttempt message built from args to coreClient.
  /// </summary>
  [Serializable]
  internal sealed class LoginAttemptDispatcher : FSharpFunc<Tuple<FSharpFunc<string, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>>, Unit>
  {
    public ICoreClient<CoreModel, CoreMsg> coreClient;
    public string args;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal LoginAttemptDispatcher(ICoreClient<CoreModel, CoreMsg> coreClient, string args)
    {
      this.coreClient = coreClient;
      this.args = args;
    }
    public override Unit Invoke(Tuple<FSharpFunc<string, Unit>, FSharpFunc<Exception, Unit>, FSharpFunc<OperationCanceledException, Unit>> continuations)
    {
      // Only the first item of the tuple is read here; the error and cancellation continuations
      // are not passed on by this method.
      FSharpFunc<string, Unit> success = continuations.Item1;
      // The decoded LoginModel and both wrappers around success go with the message to the core
      // client. This call only dispatches and returns unit, which is null in compiled F#.
      coreClient.Dispatch(CoreMsg.NewLoginAttempt(ServiceUpdater.DecodeOrFail<LoginModel>(args, args), new UnitSink(success), new SinkWrapper(success)));
      return null;
    }
  }
  /// <summary>
  /// Each Invoke calls factory.CreatePublisher with the stored options, so calling it twice yields
  /// two separate publisher objects.
  /// </summary>
  [Serializable]
  internal sealed class CreatePublisher : FSharpFunc<Unit, IPublisher>
  {
    public QueueFactory factory;
    public QueueOptions streamServerOptions;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal CreatePublisher(QueueFactory factory, QueueOptions streamServerOptions)
    {
      this.factory = factory;
      this.streamServerOptions = streamServerOptions;
    }
    public override IPublisher Invoke(Unit _)
    {
      return this.factory.CreatePublisher(this.streamServerOptions);
    }
  }
  /// <summary>
  /// Mirror of CreatePublisher for the subscribing side: each Invoke asks the factory for a new
  /// subscriber using streamClientOptions.
  /// </summary>
  [Serializable]
  internal sealed class CreateSubscriber : FSharpFunc<Unit, ISubscriber>
  {
    public QueueFactory factory;
    public QueueOptions streamClientOptions;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal CreateSubscriber(QueueFactory factory, QueueOptions streamClientOptions)
    {
      this.factory = factory;
      this.streamClientOptions = streamClientOptions;
    }
    public override ISubscriber Invoke(Unit _)
    {
      return this.factory.CreateSubscriber(this.streamClientOptions);
    }
  }
  /// <summary>
  /// Bind continuation for the flush workflow: runs only after FlushAsync has completed without
  /// throwing, then enqueues the success byte 0.
  /// </summary>
  [Serializable]
  internal sealed class EnqueueOkSignal : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    /// <summary>
    /// Reading Value creates the publisher on first access; every reply object in this file reads
    /// the same kind of field.
    /// </summary>
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal EnqueueOkSignal(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // A single-element array is the whole reply; 0 means the stream call succeeded.
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 0 });
      return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }
  }
  /// <summary>
  /// Async step that runs computation, then passes its unit result to binder; here it sequences
  /// FlushAsync before EnqueueOkSignal.
  /// </summary>
  [Serializable]
  internal sealed class BindAsyncStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<Unit>> binder;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal BindAsyncStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
      }
  }
  /// <summary>
  /// Body of the flush workflow: starts the flush and chains the success reply after it.
  /// </summary>
  [Serializable]
  internal sealed class FlushThenSignal : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal FlushThenSignal(IStream stream, Lazy<IPublisher> pStreamServer)
    {
      this.stream = stream;
      this.pStreamServer = pStreamServer;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // FlushAsync only returns an async value here; the flush itself runs when the returned
      // workflow is started.
      FSharpAsync<Unit> computation = this.stream.FlushAsync();
      FSharpFunc<Unit, FSharpAsync<Unit>> binder = new EnqueueOkSignal(this.pStreamServer);
      return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new BindAsyncStep(computation, binder));
    }
  }
  /// <summary>
  /// Handler for any exception from the flush workflow: sends reply byte 1, then returns Some with
  /// an empty async, so TryWith treats the exception as handled and the workflow completes
  /// normally.
  /// </summary>
  [Serializable]
  internal sealed class EnqueueErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
  {
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal EnqueueErrorHandler(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn)
    {
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 1 });
      return FSharpOption<FSharpAsync<Unit>>.Some(Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero());
    }
  }
  /// <summary>
  /// Wraps computation in a try-with whose handler is EnqueueErrorHandler; exactly one of byte 0 or
  /// byte 1 is sent, depending on whether the flush path throws.
  /// </summary>
  [Serializable]
  internal sealed class TryWithErrorSignal : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      public Lazy<IPublisher> pStreamServer;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TryWithErrorSignal(Lazy<IPublisher> pStreamServer, FSharpAsync<Unit> computation)
      {
        this.pStreamServer = pStreamServer;
        this.computation = computation;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.TryWith<Unit>(ctxt, this.computation, new EnqueueErrorHandler(this.pStreamServer));
      }
  }
  /// <summary>
  /// Entry point of the flush command: builds a workflow that replies 0 after a successful flush or
  /// 1 on any exception.
  /// </summary>
  [Serializable]
  internal sealed class DelayedFlush : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal DelayedFlush(IStream stream, Lazy<IPublisher> pStreamServer)
    {
      this.stream = stream;
      this.pStreamServer = pStreamServer;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // Delay means FlushThenSignal.Invoke, and therefore the call to FlushAsync, runs only when
      // the workflow starts, inside the TryWith. An exception thrown while creating the flush is
      // then reported as byte 1 instead of escaping to the caller.
      FSharpAsync<Unit> computation = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new FlushThenSignal(this.stream, this.pStreamServer));
      return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new TryWithErrorSignal(this.pStreamServer, computation));
    }
  }
  /// <summary>
  /// Success continuation for set-length: after SetLengthAsync completes, it sends reply byte 0.
  /// </summary>
  [Serializable]
  internal sealed class AckEnqueue : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal AckEnqueue(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 0 });
      return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }
  }
  /// <summary>
  /// Sequences the SetLengthAsync computation before its acknowledgement, in the same way as
  /// BindAsyncStep.
  /// </summary>
  [Serializable]
  internal sealed class BindSetLengthStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<Unit>> binder;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal BindSetLengthStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
      }
  }
  /// <summary>
  /// Body of the set-length command: decodes the new length from the message, starts SetLengthAsync
  /// with it and binds the acknowledgement after it.
  /// </summary>
  [Serializable]
  internal sealed class SetStreamLengthFromMessage : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    public ReadOnlyMemory<byte> msg;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal SetStreamLengthFromMessage(IStream stream, Lazy<IPublisher> pStreamServer, ReadOnlyMemory<byte> msg)
    {
      this.stream = stream;
      this.pStreamServer = pStreamServer;
      this.msg = msg;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // The length sits in the eight bytes after the first byte of msg.
      long len;
      {
        ReadOnlySpan<byte> span = this.msg.Span;
        // BitConverter reads the bytes in the machine's byte order. On a little-endian host,
        // payload bytes 00 10 00 00 00 00 00 00 give 4096. If fewer than eight bytes follow the
        // first byte, this throws; because it runs under DelayedSetLength's Delay, that exception
        // becomes reply byte 1.
        len = BitConverter.ToInt64(span.Slice(1));
      }
      FSharpAsync<Unit> computation = this.stream.SetLengthAsync(len);
      FSharpFunc<Unit, FSharpAsync<Unit>> binder = new AckEnqueue(this.pStreamServer);
      return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new BindSetLengthStep(computation, binder));
    }
  }
  /// <summary>
  /// Exception handler for set-length: replies with byte 1 and returns Some with an empty async, so
  /// the error does not propagate past the workflow.
  /// </summary>
  [Serializable]
  internal sealed class SetLengthErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
  {
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal SetLengthErrorHandler(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn)
    {
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 1 });
      return FSharpOption<FSharpAsync<Unit>>.Some(Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero());
    }
  }
  /// <summary>
  /// Try-with step for set-length: runs the delayed set-length computation, with
  /// SetLengthErrorHandler catching decode and stream failures alike.
  /// </summary>
  [Serializable]
  internal sealed class TryWithSetLengthErrorSignal : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      public Lazy<IPublisher> pStreamServer;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TryWithSetLengthErrorSignal(Lazy<IPublisher> pStreamServer, FSharpAsync<Unit> computation)
      {
        this.pStreamServer = pStreamServer;
        this.computation = computation;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.TryWith<Unit>(ctxt, this.computation, new SetLengthErrorHandler(this.pStreamServer));
      }
  }
  /// <summary>
  /// Entry point of the set-length command: captures the stream, the publisher and the message, and
  /// yields a workflow that replies 0 or 1.
  /// </summary>
  [Serializable]
  internal sealed class DelayedSetLength : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    public ReadOnlyMemory<byte> msg;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal DelayedSetLength(IStream stream, Lazy<IPublisher> pStreamServer, ReadOnlyMemory<byte> msg)
    {
      this.stream = stream;
      this.pStreamServer = pStreamServer;
      this.msg = msg;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // Delaying SetStreamLengthFromMessage keeps the length decoding inside the try-with, so a
      // short message is answered with 1 instead of throwing when this method is called.
      FSharpAsync<Unit> computation = Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new SetStreamLengthFromMessage(this.stream, this.pStreamServer, this.msg));
      return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new TryWithSetLengthErrorSignal(this.pStreamServer, computation));
    }
  }
  /// <summary>
  /// Success continuation for a write: sends reply byte 0 once WriteAsync has completed.
  /// </summary>
  [Serializable]
  internal sealed class AckWriteEnqueue : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal AckWriteEnqueue(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 0 });
      return Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }
  }
  /// <summary>
  /// Runs the WriteAsync computation, then the acknowledgement binder, in order.
  /// </summary>
  [Serializable]
  internal sealed class BindWriteStep : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpFunc<Unit, FSharpAsync<Unit>> binder;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal BindWriteStep(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
      {
        this.computation = computation;
        this.binder = binder;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.Bind<Unit, Unit>(ctxt, this.computation, this.binder);
      }
  }
  /// <summary>
  /// Body of the write command: writes the message from index 1 onward to the stream, then
  /// acknowledges.
  /// </summary>
  [Serializable]
  internal sealed class WritePayloadWorkflow : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    public ReadOnlyMemory<byte> msg;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal WritePayloadWorkflow(IStream stream, Lazy<IPublisher> pStreamServer, ReadOnlyMemory<byte> msg)
    {
      this.stream = stream;
      this.pStreamServer = pStreamServer;
      this.msg = msg;
    }
    public override FSharpAsync<Unit> Invoke(Unit _)
    {
      // Slice(1) drops the first byte, so a 5-byte message writes 4 bytes; a message with no bytes
      // at all makes Slice(1) throw ArgumentOutOfRangeException.
      FSharpAsync<Unit> computation = this.stream.WriteAsync(this.msg.Slice(1));
      FSharpFunc<Unit, FSharpAsync<Unit>> binder = new AckWriteEnqueue(this.pStreamServer);
      return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<Unit>(new BindWriteStep(computation, binder));
    }
  }
  /// <summary>
  /// Exception handler for writes: sends reply byte 1 and returns Some with an empty async, so the
  /// failed write ends normally from the caller's side.
  /// </summary>
  [Serializable]
  internal sealed class WriteErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
  {
    public Lazy<IPublisher> pStreamServer;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    internal WriteErrorHandler(Lazy<IPublisher> pStreamServer)
    {
      this.pStreamServer = pStreamServer;
    }
    public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn)
    {
      this.pStreamServer.Value.TryEnqueue(new byte[]{ 1 });
      return FSharpOption<FSharpAsync<Unit>>.Some(Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero());
    }
  }
  /// <summary>
  /// Try-with step for writes: runs the given computation, with WriteErrorHandler turning any
  /// exception into reply byte 1.
  /// </summary>
  [Serializable]
  internal sealed class TryWithWriteErrorSignal : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
      public Lazy<IPublisher> pStreamServer;
      [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
      public FSharpAsync<Unit> computation;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
      internal TryWithWriteErrorSignal(Lazy<IPublisher> pStreamServer, FSharpAsync<Unit> computation)
      {
        this.pStreamServer = pStreamServer;
        this.computation = computation;
      }
      public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
      {
        return AsyncPrimitives.TryWith<Unit>(ctxt, this.computation, new WriteErrorHandler(this.pStreamServer));
      }
  }
  [Serializable]
  internal sealed partial class DelayedWrite : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    /// <summary>
    /// The stream, the shared lazy publisher and the raw message, held by the write command in the
    /// same form as DelayedSetLength holds them.
    /// </summary>
    public IStream stream;
    public Lazy<IPublisher> pStreamServer;
    public ReadOnlyMemory<byte> msg;
  }
}
}

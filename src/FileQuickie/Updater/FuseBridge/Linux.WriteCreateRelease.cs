/*
 * Implements the write and create steps of a Mono.Fuse bridge to the FileQuickie virtual file
 * system as hand-built F# async continuations. A write cleans the path and then either rents a
 * stream from the context registered under the open handle or opens the file through the VFS. On
 * the open path it seeks to the offset, writes, flushes, disposes the stream and calls
 * removeAndParent before yielding true. A create makes the file, discards the VFS result, calls
 * removeAndParent and yields Errno 0. A separate chain flushes a rented stream, returns it to its
 * context and clears the shared FSharpRef that held it. Each Invoke does its synchronous work and
 * returns MakeAsync over a Bind, so a step starts only after the async before it completes.
 */
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using System;

namespace FileQuickie.Updater.FuseBridge
{
	/// <summary>
	/// Another implementation of FileQuickie FileSystem interface
	/// to use with Mono.Fuse on Linux.
	/// </summary>
	internal static partial class Linux
	{
		/// <summary>
		/// Runs computation in the caller's activation and passes the IStream it yields to binder.
		/// If computation fails, the failure goes to ctxt's error path and binder never runs.
		/// </summary>
		internal sealed class RentedStreamBind : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
		{
			public FSharpAsync<IStream> computation;
			public FSharpFunc<IStream, FSharpAsync<bool>> binder;

			internal RentedStreamBind(FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<bool>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<bool> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		internal sealed class ReturnTrueContinuation : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
		{
			/// <summary>
			/// A single shared instance is enough because the continuation holds no state.
			/// </summary>
			internal static readonly ReturnTrueContinuation Instance = new ReturnTrueContinuation();

			internal ReturnTrueContinuation()
			{
			}

			/// <summary>
			/// Completes the activation with true, the only value the write chain yields on
			/// success.
			/// </summary>
			public override AsyncReturn Invoke(AsyncActivation<bool> ctxt) =>
				AsyncActivation<bool>.Success(ctxt, true);
		}

		internal sealed partial class CloseAndRemoveContinuation : FSharpFunc<Unit, FSharpAsync<bool>>
		{
			/// <summary>
			/// The fields are copied from the step that builds this continuation, so the stream
			/// disposed here is the one that was just flushed.
			/// </summary>
			public Service.FileQuickieFileSystem @this;
			public string fileName;
			public IStream Stream;

			/// <summary>
			/// Runs only after the flush has completed. It disposes the stream, then calls
			/// removeAndParent on the cleaned file name, then yields true.
			/// </summary>
			public override FSharpAsync<bool> Invoke(Unit _)
			{
				Stream.Dispose();
				this.@this.removeAndParent(fileName);
				return AsyncPrimitives.MakeAsync<bool>(ReturnTrueContinuation.Instance);
			}
		}

		/// <summary>
		/// Binds a unit-returning async to a bool-returning continuation. Here it chains the flush
		/// into CloseAndRemoveContinuation.
		/// </summary>
		internal sealed class UnitBindBool : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
		{
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<bool>> binder;

			internal UnitBindBool(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<bool>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<bool> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		internal sealed partial class FlushAndCloseStep : FSharpFunc<Unit, FSharpAsync<bool>>
		{
			public Service.FileQuickieFileSystem @this;
			public string fileName;
			public IStream Stream;

			public override FSharpAsync<bool> Invoke(Unit _)
			{
				// Flushing comes before the dispose in the next step, so buffered bytes are pushed
				// out while the stream is still open.
				FSharpAsync<Unit> flush = Stream.FlushAsync();
				FSharpFunc<Unit, FSharpAsync<bool>> close = new CloseAndRemoveContinuation(this.@this, fileName, Stream);
				return AsyncPrimitives.MakeAsync<bool>(new UnitBindBool(flush, close));
			}
		}

		/// <summary>
		/// Used by WriteAtOffsetStep to chain the write async into FlushAndCloseStep.
		/// </summary>
		internal sealed class FlushBindBool : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
		{
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<bool>> binder;

			internal FlushBindBool(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<bool>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<bool> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		internal sealed partial class WriteAtOffsetStep : FSharpFunc<IStream, FSharpAsync<bool>>
		{
			public Service.FileQuickieFileSystem @this;
			public byte[] buffer;
			public long offset;
			public string fileName;

			public override FSharpAsync<bool> Invoke(IStream stream)
			{
				// Seeks before writing so the bytes land at the requested offset. For example,
				// offset 4096 with a 10-byte buffer writes bytes 4096 through 4105.
				stream.Position = offset;
				// The whole buffer is written, so its length alone sets how many bytes go out.
				FSharpAsync<Unit> write = stream.WriteAsync(new ReadOnlyMemory<byte>(buffer));
				FSharpFunc<Unit, FSharpAsync<bool>> flush = new FlushAndCloseStep(this.@this, fileName, stream);
				return AsyncPrimitives.MakeAsync<bool>(new FlushBindBool(write, flush));
			}
		}

		/// <summary>
		/// Same bind shape as RentedStreamBind, used for a stream opened directly from the VFS.
		/// </summary>
		internal sealed class OpenFileStreamBind : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
		{
			public FSharpAsync<IStream> computation;
			public FSharpFunc<IStream, FSharpAsync<bool>> binder;

			internal OpenFileStreamBind(FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<bool>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<bool> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		internal sealed partial class WriteOperation : FSharpFunc<Unit, FSharpAsync<bool>>
		{
			public Service.FileQuickieFileSystem @this;
			public string path;
			public OpenedPathInfo OpenInfo;
			public byte[] buffer;
			public long offset;
			/// <summary>
			/// Shared cell that the handle branch passes on, so later steps can see the rented
			/// stream.
			/// </summary>
			public FSharpRef<FSharpOption<IStream>> rentedStream;

			/// <summary>
			/// Writes buffer at offset. It returns true once the data is flushed and the stream
			/// disposed; failures surface as exceptions, never as false.
			/// </summary>
			public override FSharpAsync<bool> Invoke(Unit _)
			{
				// The path is normalised against the model once, and both branches below use that
				// cleaned name.
				string fileName = ServiceHelper.fileNameCleaner(this.@this.coreClient.Model, path);
				ServiceHelper.Context found;
				// On a miss, found holds the default value. It is still wrapped below but is used
				// only when hasHandle is true.
				bool hasHandle = this.@this.handles.TryGetValue(OpenInfo.Handle, out found);
				// Wrapping the context in an FSharpRef lets the continuations share one cell
				// instead of each keeping its own copy.
				FSharpRef<ServiceHelper.Context> context = new FSharpRef<ServiceHelper.Context>(found);
				if (hasHandle)
				{
					// Handle branch: the stream is rented from the handle's context rather than
					// opened. The remaining work continues in OpenStreamFlushOperation.
					FSharpAsync<IStream> rent = context.contents.RentStreamAsync();
					FSharpFunc<IStream, FSharpAsync<bool>> onRented = new OpenStreamFlushOperation(this.@this, buffer, offset, rentedStream, fileName, context);
					return AsyncPrimitives.MakeAsync<bool>(new RentedStreamBind(rent, onRented));
				}
				// No handle is registered, so the file is opened by name. This chain owns the
				// stream and disposes it in CloseAndRemoveContinuation.
				FSharpAsync<IStream> open = ((IFileSystem)this.@this.coreClient.Model.VFS).OpenFile(fileName);
				FSharpFunc<IStream, FSharpAsync<bool>> onOpened = new WriteAtOffsetStep(this.@this, buffer, offset, fileName);
				return AsyncPrimitives.MakeAsync<bool>(new OpenFileStreamBind(open, onOpened));
			}
		}

		/// <summary>
		/// Completes an Errno activation with a fixed value captured at construction.
		/// </summary>
		internal sealed class CreatedErrnoResult : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
		{
			public Errno value;

			internal CreatedErrnoResult(Errno value)
			{
				this.value = value;
			}

			public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt) =>
				AsyncActivation<Errno>.Success(ctxt, value);
		}

		internal sealed partial class RemoveAndParentErrno : FSharpFunc<Unit, FSharpAsync<Errno>>
		{
			public Service.FileQuickieFileSystem @this;
			public string path;

			/// <summary>
			/// Runs only after CreateFile has finished. It then calls removeAndParent on the
			/// cleaned name and yields Errno 0, which FUSE reads as success.
			/// </summary>
			public override FSharpAsync<Errno> Invoke(Unit _)
			{
				this.@this.removeAndParent(path);
				Errno errno = 0;
				return AsyncPrimitives.MakeAsync<Errno>(new CreatedErrnoResult(errno));
			}
		}

		/// <summary>
		/// Binds a unit async to an Errno continuation, chaining creation into
		/// RemoveAndParentErrno.
		/// </summary>
		internal sealed class UnitBindErrno : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
		{
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<Errno>> binder;

			internal UnitBindErrno(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Errno>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		internal sealed partial class CreateFileOperation : FSharpFunc<Unit, FSharpAsync<Errno>>
		{
			public Service.FileQuickieFileSystem @this;
			public string path;

			public override FSharpAsync<Errno> Invoke(Unit _)
			{
				string fileName = ServiceHelper.fileNameCleaner(this.@this.coreClient.Model, path);
				// Ignore drops CreateFile's result, so the returned Errno is 0 whenever creation
				// completes. Only an exception from the VFS changes the outcome.
				FSharpAsync<Unit> create = FSharpAsync.Ignore(((IFileSystem)this.@this.coreClient.Model.VFS).CreateFile(fileName));
				FSharpFunc<Unit, FSharpAsync<Errno>> refresh = new RemoveAndParentErrno(this.@this, fileName);
				return AsyncPrimitives.MakeAsync<Errno>(new UnitBindErrno(create, refresh));
			}
		}

		/// <summary>
		/// Last step of the rented-stream chain. It resets the shared cell once the stream has been
		/// handed back.
		/// </summary>
		internal sealed class ClearRentedStream : FSharpFunc<Unit, FSharpAsync<Unit>>
		{
			public FSharpRef<FSharpOption<IStream>> rentedStream;

			internal ClearRentedStream(FSharpRef<FSharpOption<IStream>> rentedStream)
			{
				this.rentedStream = rentedStream;
			}

			public override FSharpAsync<Unit> Invoke(Unit _)
			{
				// Null is how F# represents None, so the cell reads as None afterwards.
				rentedStream.contents = null;
				// Zero completes the chain with unit.
				return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
			}
		}

		internal sealed class UnitBindUnit : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
		{
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

			internal UnitBindUnit(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		/// <summary>
		/// Returns the rented stream to the context it came from, then chains ClearRentedStream.
		/// </summary>
		internal sealed class ReturnStreamStep : FSharpFunc<Unit, FSharpAsync<Unit>>
		{
			public FSharpRef<FSharpOption<IStream>> rentedStream;
			public FSharpRef<ServiceHelper.Context> context;

			internal ReturnStreamStep(FSharpRef<FSharpOption<IStream>> rentedStream, FSharpRef<ServiceHelper.Context> context)
			{
				this.rentedStream = rentedStream;
				this.context = context;
			}

			public override FSharpAsync<Unit> Invoke(Unit _)
			{
				// Value requires the cell to still hold Some. StreamFlushStep sets it, so this
				// step has to run after that one and before ClearRentedStream.
				FSharpAsync<Unit> giveBack = context.contents.ReturnStreamAsync(rentedStream.contents.Value);
				FSharpFunc<Unit, FSharpAsync<Unit>> clear = new ClearRentedStream(rentedStream);
				return AsyncPrimitives.MakeAsync<Unit>(new UnitBindUnit(giveBack, clear));
			}
		}

		internal sealed class FlushBindUnit : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
		{
			public FSharpAsync<Unit> computation;
			public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

			internal FlushBindUnit(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		/// <summary>
		/// Takes the stream a rent produced, flushes it, then gives it back through
		/// ReturnStreamStep.
		/// </summary>
		internal sealed class StreamFlushStep : FSharpFunc<IStream, FSharpAsync<Unit>>
		{
			public FSharpRef<FSharpOption<IStream>> rentedStream;
			public FSharpRef<ServiceHelper.Context> context;

			internal StreamFlushStep(FSharpRef<FSharpOption<IStream>> rentedStream, FSharpRef<ServiceHelper.Context> context)
			{
				this.rentedStream = rentedStream;
				this.context = context;
			}

			public override FSharpAsync<Unit> Invoke(IStream rStream)
			{
				// The stream is stored in the shared cell before flushing so the later steps can
				// reach it through the same reference.
				rentedStream.contents = FSharpOption<IStream>.Some(rStream);
				FSharpAsync<Unit> flush = rentedStream.contents.Value.FlushAsync();
				FSharpFunc<Unit, FSharpAsync<Unit>> giveBack = new ReturnStreamStep(rentedStream, context);
				return AsyncPrimitives.MakeAsync<Unit>(new FlushBindUnit(flush, giveBack));
			}
		}

		/// <summary>
		/// Binds an IStream-producing async to a unit continuation, such as a rent followed by
		/// StreamFlushStep.
		/// </summary>
		internal sealed class UnitBindStream : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
		{
			public FSharpAsync<IStream> computation;
			public FSharpFunc<IStream, FSharpAsync<Unit>> binder;

			internal UnitBindStream(FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<Unit>> binder)
			{
				this.computation = computation;
				this.binder = binder;
			}

			public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) =>
				AsyncPrimitives.Bind(ctxt, computation, binder);
		}

		/// <summary>
		/// Completes an Errno activation with the captured value.
		/// </summary>
		internal sealed class ErrnoSuccess : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
		{
			public Errno value;

			internal ErrnoSuccess(Errno value)
			{
				this.value = value;
			}

			public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt) =>
				AsyncActivation<Errno>.Success(ctxt, value);
		}

		/// <summary>
		/// Produces an async that yields Errno 0 without doing any other work.
		/// </summary>
		internal sealed class ZeroErrnoResult : FSharpFunc<Unit, FSharpAsync<Errno>>
		{
			/// <summary>
			/// Stateless, so one instance serves every caller.
			/// </summary>
			internal static readonly ZeroErrnoResult Instance = new ZeroErrnoResult();

			internal ZeroErrnoResult()
			{
			}

			public override FSharpAsync<Errno> Invoke(Unit _)
			{
				Errno errno = 0;
				return AsyncPrimitives.MakeAsync<Errno>(new ErrnoSuccess(errno));
			}
		}

		internal sealed partial class ErrnoAsyncThunk : FSharpFunc<Unit, FSharpAsync<Errno>>
		{
			/// <summary>
			/// The Errno async this thunk holds, fixed at construction.
			/// </summary>
			public FSharpAsync<Errno> computation2;

			internal ErrnoAsyncThunk(FSharpAsync<Errno> computation2)
			{
				this.computation2 = computation2;
			}
		}
	}
}

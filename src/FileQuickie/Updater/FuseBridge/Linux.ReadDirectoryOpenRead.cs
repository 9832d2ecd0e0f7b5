/*
 * Implements the asynchronous steps behind FUSE directory listing, handle opening and reading as
 * F# function objects chained through AsyncPrimitives. A directory read obtains an entry array,
 * from the VFS for the root or from cached entries otherwise, and binds it to
 * DirectoryEntryBuilder, which appends names to a shared result list. Opening runs OpenHandleAsync
 * delayed inside a try/with that turns any exception into an errno. A read gets a stream, stores
 * it in the shared rentedStream cell, flushes, seeks, reads, hands the stream back to its context,
 * then clears the cell and yields the byte count.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using FSharp.Control;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using Shared;
using EntryPair = System.Tuple<string, Shared.EntryMetadata>;

namespace FileQuickie.Updater.FuseBridge {
    static partial class Linux {
        internal sealed partial class DirectoryEntryBuilder : FSharpFunc<EntryPair[], FSharpAsync<Errno>> {
            /// <summary>
            /// Appends one DirectoryEntry per listed item to Results and finishes with an errno
            /// built from 0. Results is shared with the caller, so entries accumulate rather than
            /// replace earlier ones.
            /// </summary>
            public override FSharpAsync<Errno> Invoke (EntryPair[] entries) {
                if (entries == null)
                    throw new ArgumentNullException("array");
                foreach (var entry in entries) {
                    var model = @this.coreClient.Model;
                    // The raw entry path is first normalized against the mount, and only the final
                    // name part is kept as the directory entry.
                    Results.Add(new DirectoryEntry(FileQuickie.Config.nameFromPath(model.VFS.GetMountNormalizedPath(entry.Item1))));
                }
                // The count covers everything already in the shared list, so it is zero only when
                // the list was empty beforehand and entries held nothing.
                if (Results.Count == 0)
                    return AsyncPrimitives.MakeAsync<Errno>(new ErrnoResult(0));
                return AsyncPrimitives.MakeAsync<Errno>(new ErrnoSuccess(0));
            }
        }

        /// <summary>
        /// Sequences the entry-listing computation before DirectoryEntryBuilder, so the builder
        /// runs only once the array has arrived.
        /// </summary>
        internal sealed class BindContinuation : FSharpFunc<AsyncActivation<Errno>, AsyncReturn> {
            public FSharpAsync<EntryPair[]> computation;
            public FSharpFunc<EntryPair[], FSharpAsync<Errno>> binder;

            internal BindContinuation (FSharpAsync<EntryPair[]> computation, FSharpFunc<EntryPair[], FSharpAsync<Errno>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Bind runs computation under ctxt and passes its result to binder, whose async then
            /// completes the same activation.
            /// </summary>
            public override AsyncReturn Invoke (AsyncActivation<Errno> ctxt) {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        internal sealed partial class ReadDirectoryAsync : FSharpFunc<Unit, FSharpAsync<Errno>> {
            public FileQuickieFileSystem @this;
            public string path;
            public List<DirectoryEntry> Results;

            /// <summary>
            /// Picks the listing source by path, awaits it as an F# async, and binds the result
            /// into DirectoryEntryBuilder sharing this Results list.
            /// </summary>
            public override FSharpAsync<Errno> Invoke (Unit _) {
                Task<EntryPair[]> listing;
                // The root, given as an empty string or "/", skips GetCachedEntries and enumerates
                // the VFS directly.
                if (path == "" || path == "/") {
                    var cleanedPath = ServiceHelper.fileNameCleaner(@this.coreClient.Model, path);
                    // The five nulls leave every optional enumeration argument unset; toArrayAsync
                    // gathers the whole async sequence before the builder sees it.
                    var entries = AsyncSeq.toArrayAsync(((IFileSystem)@this.coreClient.Model.VFS).EnumerateEntries(cleanedPath, null, null, null, null, null));
                    // StartImmediateAsTask starts enumeration at once on the calling thread, so
                    // the listing is already running before anything binds to it.
                    listing = FSharpAsync.StartImmediateAsTask(entries, null);
                } else {
                    listing = @this.GetCachedEntries(path);
                }
                // Both branches end in a Task, so a single AwaitTask brings either back into the
                // F# async chain.
                var awaited = FSharpAsync.AwaitTask(listing);
                var builder = new DirectoryEntryBuilder(@this, Results);
                return AsyncPrimitives.MakeAsync<Errno>(new BindContinuation(awaited, builder));
            }
        }

        internal sealed partial class OpenFileAsync : FSharpFunc<Unit, FSharpAsync<IStream>> {
            public FileQuickieFileSystem @this;
            public string fileName;

            /// <summary>
            /// Opening is deferred: nothing touches the VFS until this function is invoked, which
            /// lets a context hold it and open streams on demand.
            /// </summary>
            public override FSharpAsync<IStream> Invoke (Unit _) {
                return ((IFileSystem)@this.coreClient.Model.VFS).OpenFile(fileName);
            }
        }

        /// <summary>
        /// Completes the activation with a fixed errno without doing any work; OpenHandleAsync and
        /// DirectoryEntryBuilder use it with 0.
        /// </summary>
        internal sealed class ErrnoResult : FSharpFunc<AsyncActivation<Errno>, AsyncReturn> {
            public Errno value;

            internal ErrnoResult (Errno value) {
                this.value = value;
            }

            public override AsyncReturn Invoke (AsyncActivation<Errno> ctxt) {
                return AsyncActivation<Errno>.Success(ctxt, value);
            }
        }

        internal sealed partial class OpenHandleAsync : FSharpFunc<Unit, FSharpAsync<Errno>> {
            public FileQuickieFileSystem @this;
            public string path;
            public OpenedPathInfo Info;

            /// <summary>
            /// Assigns a random handle, registers a context for the cleaned path, and reports errno
            /// 0.
            /// </summary>
            public override FSharpAsync<Errno> Invoke (Unit _) {
                var cleanedPath = ServiceHelper.fileNameCleaner(@this.coreClient.Model, path);
                // The handle is written into Info before registration, so Info carries the number
                // even if the Add call below throws.
                Info.Handle = @this.random.Next();
                // The context gets the cleaned path together with a deferred opener for that same
                // path, not the raw FUSE path.
                @this.handles.Add(Info.Handle, new ServiceHelper.Context(cleanedPath, new OpenFileAsync(@this, cleanedPath)));
                return AsyncPrimitives.MakeAsync<Errno>(new ErrnoResult(0));
            }
        }

        /// <summary>
        /// Shared instance whose only behaviour is to complete with ENOENT.
        /// </summary>
        internal sealed class NotFoundResult : FSharpFunc<AsyncActivation<Errno>, AsyncReturn> {
            internal static readonly NotFoundResult Default = new NotFoundResult();

            internal NotFoundResult () {
            }

            public override AsyncReturn Invoke (AsyncActivation<Errno> ctxt) {
                return AsyncActivation<Errno>.Success(ctxt, Errno.ENOENT);
            }
        }

        internal sealed class ExceptionMapper : FSharpFunc<Exception, FSharpOption<FSharpAsync<Errno>>> {
            internal static readonly ExceptionMapper Default = new ExceptionMapper();

            internal ExceptionMapper () {
            }

            /// <summary>
            /// Always returns Some, so every exception is treated as handled and its errno comes
            /// from ReadErrnoAsync rather than propagating.
            /// </summary>
            public override FSharpOption<FSharpAsync<Errno>> Invoke (Exception exn) {
                return FSharpOption<FSharpAsync<Errno>>.Some(ReadErrnoAsync(exn));
            }
        }

        internal sealed class TryWithAsync : FSharpFunc<AsyncActivation<Errno>, AsyncReturn> {
            public FSharpAsync<Errno> computation;

            internal TryWithAsync (FSharpAsync<Errno> computation) {
                this.computation = computation;
            }

            /// <summary>
            /// Runs computation and routes any exception it raises to ExceptionMapper, whose async
            /// result replaces the failed one.
            /// </summary>
            public override AsyncReturn Invoke (AsyncActivation<Errno> ctxt) {
                return AsyncPrimitives.TryWith(ctxt, computation, ExceptionMapper.Default);
            }
        }

        internal sealed partial class DelayedOpenAsync : FSharpFunc<Unit, FSharpAsync<Errno>> {
            public FileQuickieFileSystem @this;
            public string path;
            public OpenedPathInfo Info;

            public override FSharpAsync<Errno> Invoke (Unit _) {
                // Delay keeps the handle-registration body from running until the async starts, so
                // its exceptions occur inside the try/with below and become errnos.
                var delayed = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Errno>(new OpenHandleAsync(@this, path, Info));
                return AsyncPrimitives.MakeAsync<Errno>(new TryWithAsync(delayed));
            }
        }

        /// <summary>
        /// Completes an option-of-int activation with a preset value; used as the final step of a
        /// read.
        /// </summary>
        internal sealed class OptionResult : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpOption<int> value;

            internal OptionResult (FSharpOption<int> value) {
                this.value = value;
            }

            public override AsyncReturn Invoke (AsyncActivation<FSharpOption<int>> ctxt) {
                return AsyncActivation<FSharpOption<int>>.Success(ctxt, value);
            }
        }

        internal sealed class ReturnStreamResult : FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> {
            public FSharpRef<FSharpOption<IStream>> rentedStream;
            public int res;

            internal ReturnStreamResult (FSharpRef<FSharpOption<IStream>> rentedStream, int res) {
                this.rentedStream = rentedStream;
                this.res = res;
            }

            /// <summary>
            /// Sets the rented cell to None, since null is the F# representation of None, to record
            /// that no stream is held any longer, then yields Some of the read count.
            /// </summary>
            public override FSharpAsync<FSharpOption<int>> Invoke (Unit _) {
                rentedStream.contents = null;
                return AsyncPrimitives.MakeAsync<FSharpOption<int>>(new OptionResult(FSharpOption<int>.Some(res)));
            }
        }

        internal sealed class BindReturnAsync : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> binder;

            internal BindReturnAsync (FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke (AsyncActivation<FSharpOption<int>> ctxt) {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// After the read, gives the rented stream back to its context and then continues to
        /// ReturnStreamResult with the same count.
        /// </summary>
        internal sealed class ReturnAndReleaseStream : FSharpFunc<int, FSharpAsync<FSharpOption<int>>> {
            public FSharpRef<FSharpOption<IStream>> rentedStream;
            public FSharpRef<ServiceHelper.Context> context;

            internal ReturnAndReleaseStream (FSharpRef<FSharpOption<IStream>> rentedStream, FSharpRef<ServiceHelper.Context> context) {
                this.rentedStream = rentedStream;
                this.context = context;
            }

            public override FSharpAsync<FSharpOption<int>> Invoke (int res) {
                // Value requires the cell to be Some, which FlushStreamAsync guarantees by storing
                // the stream before this chain reaches here.
                var returned = context.contents.ReturnStreamAsync(rentedStream.contents.Value);
                var next = new ReturnStreamResult(rentedStream, res);
                return AsyncPrimitives.MakeAsync<FSharpOption<int>>(new BindReturnAsync(returned, next));
            }
        }

        /// <summary>
        /// Sequences the read itself before ReturnAndReleaseStream, passing along the number of
        /// bytes read.
        /// </summary>
        internal sealed class BindReadCountAsync : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpAsync<int> computation;
            public FSharpFunc<int, FSharpAsync<FSharpOption<int>>> binder;

            internal BindReadCountAsync (FSharpAsync<int> computation, FSharpFunc<int, FSharpAsync<FSharpOption<int>>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke (AsyncActivation<FSharpOption<int>> ctxt) {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Seeks the rented stream to the requested offset and reads into the whole buffer, then
        /// binds the count into the release step.
        /// </summary>
        internal sealed class ReadStreamAsync : FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> {
            public byte[] buffer;
            public long offset;
            public FSharpRef<FSharpOption<IStream>> rentedStream;
            public FSharpRef<ServiceHelper.Context> context;
            public IStream rStream;

            internal ReadStreamAsync (byte[] buffer, long offset, FSharpRef<FSharpOption<IStream>> rentedStream, FSharpRef<ServiceHelper.Context> context, IStream rStream) {
                this.buffer = buffer;
                this.offset = offset;
                this.rentedStream = rentedStream;
                this.context = context;
                this.rStream = rStream;
            }

            public override FSharpAsync<FSharpOption<int>> Invoke (Unit _) {
                // Position is set on every call because the stream is shared through its context
                // and may sit wherever a previous read left it.
                rStream.Position = offset;
                // A read may fill less than the buffer; with a 4096-byte buffer at offset 8192, a
                // file of 10000 bytes yields 1808, and that count is what gets returned.
                var read = rStream.ReadAsync(new Memory<byte>(buffer));
                var next = new ReturnAndReleaseStream(rentedStream, context);
                return AsyncPrimitives.MakeAsync<FSharpOption<int>>(new BindReadCountAsync(read, next));
            }
        }

        internal sealed class BindFlushAsync : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpAsync<Unit> computation;
            public FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> binder;

            internal BindFlushAsync (FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<FSharpOption<int>>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke (AsyncActivation<FSharpOption<int>> ctxt) {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Receives the stream, records it as rented, flushes it, and then continues to
        /// ReadStreamAsync.
        /// </summary>
        internal sealed class FlushStreamAsync : FSharpFunc<IStream, FSharpAsync<FSharpOption<int>>> {
            public byte[] buffer;
            public long offset;
            public FSharpRef<FSharpOption<IStream>> rentedStream;
            public FSharpRef<ServiceHelper.Context> context;

            internal FlushStreamAsync (byte[] buffer, long offset, FSharpRef<FSharpOption<IStream>> rentedStream, FSharpRef<ServiceHelper.Context> context) {
                this.buffer = buffer;
                this.offset = offset;
                this.rentedStream = rentedStream;
                this.context = context;
            }

            public override FSharpAsync<FSharpOption<int>> Invoke (IStream rStream) {
                // The stream is recorded before any awaited work so later steps and the release
                // path can reach it through the shared cell.
                rentedStream.contents = FSharpOption<IStream>.Some(rStream);
                // Flushing first makes pending buffered writes visible before the seek and read
                // that follow.
                var flushed = rentedStream.contents.Value.FlushAsync();
                var next = new ReadStreamAsync(buffer, offset, rentedStream, context, rStream);
                return AsyncPrimitives.MakeAsync<FSharpOption<int>>(new BindFlushAsync(flushed, next));
            }
        }

        /// <summary>
        /// Sequences obtaining an IStream before a binder that takes it; its binder type matches
        /// FlushStreamAsync, which starts the read chain.
        /// </summary>
        internal sealed class BindStreamAsync : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpAsync<IStream> computation;
            public FSharpFunc<IStream, FSharpAsync<FSharpOption<int>>> binder;

            internal BindStreamAsync (FSharpAsync<IStream> computation, FSharpFunc<IStream, FSharpAsync<FSharpOption<int>>> binder) {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke (AsyncActivation<FSharpOption<int>> ctxt) {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        internal sealed partial class ConstantIntOptionContinuation : FSharpFunc<AsyncActivation<FSharpOption<int>>, AsyncReturn> {
            public FSharpOption<int> value;
        }
    }
}

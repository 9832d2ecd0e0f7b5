/*
 * Each nested class holds the file system and the arguments of one FUSE operation (path, buffer,
 * offset, kernel handle info, cache entry or stream), and its constructor only stores them for the
 * async workflow that runs later. HandleEntry seeds the existence and metadata caches from one
 * listed entry, so a lookup after a listing can be answered from cache. OpenStreamFlushOperation
 * writes into a stream borrowed from a handle's context, returns it, and invalidates the cached
 * path. RemovePathThunk deletes a path through the VFS and then clears the caches. All of them
 * reach the VFS through the file system's coreClient, and they share its three caches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using Shared;
using EntryPair = System.Tuple<string, Shared.EntryMetadata>;
using EntryCode = Microsoft.FSharp.Core.CompilerServices.ResumableCode<Microsoft.FSharp.Control.TaskStateMachineData<System.Tuple<string, Shared.EntryMetadata>[]>, Microsoft.FSharp.Core.Unit>;

namespace FileQuickie.Updater.FuseBridge
{
    internal static partial class Linux
    {
        /// <summary>
        /// Fills the existence and metadata caches from one listed entry, under the cleaned path
        /// that getattr looks up, so a getattr after a readdir asks the VFS nothing more.
        /// </summary>
        internal static void HandleEntry(FileQuickieFileSystem fileSystem, string name, EntryMetadata metadata)
        {
            // The cleaner is handed the core's current model, so the cache key follows whatever
            // that model holds at the time of the call, not at mount time.
            string fileName = ServiceHelper.fileNameCleaner(fileSystem.coreClient.Model, name);
            // The pair is (isDirectory, isFile) and comes from one flag, so exactly one half is
            // true: a directory gives (true, false) and a file gives (false, true).
            var existence = new Tuple<bool, bool>(metadata.IsDirectory, !metadata.IsDirectory);
            // With a sliding expiration, each read restarts the 15 s clock. An entry that goes
            // unread for 15 s is dropped, and the next lookup misses and asks again.
            fileSystem.cacheEntryExistsProvider.Set(fileName, existence, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromSeconds(15.0) });
            // Only files get a metadata entry holding the listed size. GetOrCreateAsync calls the
            // factory only when the key is absent, so metadata that is already cached is kept and
            // not replaced. The returned task is not awaited here.
            if (!metadata.IsDirectory)
                fileSystem.cacheInfoProvider.GetOrCreateAsync<FileMetaData>(fileName, new FileMetaFactory(new FileMetaData(metadata.Size)).Invoke);
        }

        internal sealed partial class CheckFileAfterDirectory
        {
            internal CheckFileAfterDirectory(FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }
        }

        internal sealed partial class CheckDirectoryAfterFile
        {
            internal CheckDirectoryAfterFile(FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }
        }

        internal sealed partial class ResolvePathExistence
        {
            internal ResolvePathExistence(FileQuickieFileSystem @this, string fileName, ICacheEntry entry)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.entry = entry;
            }
        }

        internal sealed partial class StartExistenceCheck
        {
            internal StartExistenceCheck(FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }
        }

        internal sealed partial class FetchMetadata
        {
            internal FetchMetadata(FileQuickieFileSystem @this, string fileName, ICacheEntry entry)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.entry = entry;
            }
        }

        internal sealed partial class EntryEnumeratorBinder
        {
            /// <summary>
            /// The loop over one listing: the body runs for each (name, metadata) pair that the
            /// shared enumerator yields.
            /// </summary>
            public override EntryCode Invoke(IEnumerator<EntryPair> enumerator)
            {
                // The body and the loop are given the same enumerator instance, so each time the
                // loop advances it, the body reads the pair that was just moved to.
                var body = new EntryCode(new EntryMetadataIterationBody(Binder, enumerator).Invoke);
                return new EntryCode(new EntryWhileLoop(enumerator, body).Invoke);
            }
        }

        internal sealed partial class DirectoryEntryBuilder
        {
            public FileQuickieFileSystem @this;
            public List<DirectoryEntry> Results;

            internal DirectoryEntryBuilder(FileQuickieFileSystem @this, List<DirectoryEntry> results)
            {
                this.@this = @this;
                this.Results = results;
            }
        }

        internal sealed partial class ReadDirectoryAsync
        {
            /// <summary>
            /// OnReadDirectory has already handed results to FUSE as its out paths, so entries
            /// added to this list during the workflow are what the kernel receives.
            /// </summary>
            internal ReadDirectoryAsync(FileQuickieFileSystem @this, string path, List<DirectoryEntry> results)
            {
                this.@this = @this;
                this.path = path;
                this.Results = results;
            }
        }

        internal sealed partial class OpenFileAsync
        {
            internal OpenFileAsync(FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }
        }

        internal sealed partial class OpenHandleAsync
        {
            internal OpenHandleAsync(FileQuickieFileSystem @this, string path, OpenedPathInfo info)
            {
                this.@this = @this;
                this.path = path;
                this.Info = info;
            }
        }

        internal sealed partial class DelayedOpenAsync
        {
            /// <summary>
            /// OnOpenHandle builds this with the kernel's raw path and the OpenedPathInfo of that
            /// open, and runs it through Delay so that construction errors are caught as well.
            /// </summary>
            internal DelayedOpenAsync(FileQuickieFileSystem @this, string path, OpenedPathInfo info)
            {
                this.@this = @this;
                this.path = path;
                this.Info = info;
            }
        }

        internal sealed partial class ConstantIntOptionContinuation
        {
            internal ConstantIntOptionContinuation(FSharpOption<int> value)
            {
                this.value = value;
            }

            /// <summary>
            /// Completes at once with the stored option, Some count or None, with no waiting. Each
            /// invocation yields the same value.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<int>> ctxt)
            {
                return AsyncActivation<FSharpOption<int>>.Success(ctxt, value);
            }
        }

        internal sealed partial class CloseAndRemoveContinuation
        {
            internal CloseAndRemoveContinuation(FileQuickieFileSystem @this, string fileName, IStream stream)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.Stream = stream;
            }
        }

        internal sealed partial class FlushAndCloseStep
        {
            internal FlushAndCloseStep(FileQuickieFileSystem @this, string fileName, IStream stream)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.Stream = stream;
            }
        }

        internal sealed partial class WriteAtOffsetStep
        {
            /// <summary>
            /// The buffer and offset are the kernel's write request as given; the write lands at
            /// offset.
            /// </summary>
            internal WriteAtOffsetStep(FileQuickieFileSystem @this, byte[] buffer, long offset, string fileName)
            {
                this.@this = @this;
                this.buffer = buffer;
                this.offset = offset;
                this.fileName = fileName;
            }
        }

        internal sealed partial class RemoveAndParentErrno
        {
            internal RemoveAndParentErrno(FileQuickieFileSystem @this, string path)
            {
                this.@this = @this;
                this.path = path;
            }
        }

        internal sealed partial class CreateFileOperation
        {
            /// <summary>
            /// OnCreateHandle passes the kernel's path without cleaning it, unlike the remove path.
            /// </summary>
            internal CreateFileOperation(FileQuickieFileSystem @this, string path)
            {
                this.@this = @this;
                this.path = path;
            }
        }

        /// <summary>
        /// The handle branch of WriteOperation: writes buffer at offset on the stream the handle
        /// lent, gives the stream back and drops the cached entries, as writeAsync does.
        /// </summary>
        internal sealed class OpenStreamFlushOperation : FSharpFunc<IStream, FSharpAsync<bool>>
        {
            /// <summary>
            /// The file system whose caches are cleared after the write.
            /// </summary>
            public FileQuickieFileSystem @this;
            public byte[] buffer;
            public long offset;
            /// <summary>
            /// A shared cell that holds Some stream while this write has it borrowed and is reset
            /// once the stream is given back. A caller that sees Some afterwards knows the stream
            /// was not returned.
            /// </summary>
            public FSharpRef<FSharpOption<IStream>> rentedStream;
            public string fileName;
            /// <summary>
            /// The handle's context, held in a cell; it takes the borrowed stream back.
            /// </summary>
            public FSharpRef<ServiceHelper.Context> context;

            internal OpenStreamFlushOperation(FileQuickieFileSystem @this, byte[] buffer, long offset, FSharpRef<FSharpOption<IStream>> rentedStream, string fileName, FSharpRef<ServiceHelper.Context> context)
            {
                this.@this = @this;
                this.buffer = buffer;
                this.offset = offset;
                this.rentedStream = rentedStream;
                this.fileName = fileName;
                this.context = context;
            }

            /// <summary>
            /// WriteAsync is called as soon as Invoke runs, so the write starts then, not when the
            /// returned async is later started.
            /// </summary>
            public override FSharpAsync<bool> Invoke(IStream rStream) => FSharpAsync.AwaitTask(WriteAsync(rStream));

            private async Task<bool> WriteAsync(IStream rStream)
            {
                // The cell is set before the first await, so if any later step throws, the cell
                // still records the stream as borrowed.
                rentedStream.contents = FSharpOption<IStream>.Some(rStream);
                // Flush before moving Position, so bytes still buffered from an earlier borrower
                // land where they were meant to go.
                await rStream.FlushAsync();
                // For offset 4096, the bytes go to positions 4096 and up, whatever position the
                // previous borrower left.
                rStream.Position = offset;
                // The whole buffer is written. OnWriteHandle reports buf.Length as the count on
                // success on this basis.
                await rStream.WriteAsync(buffer.AsMemory());
                // The stream goes back to the context before the cell is cleared, so at no point
                // is the stream recorded as neither borrowed nor returned.
                await context.contents.ReturnStreamAsync(rStream);
                // A null option is None, which marks the stream as given back.
                rentedStream.contents = null;
                // The path and its parent leave all three caches, so the next stat or listing asks
                // the VFS again and sees the new size.
                @this.removeAndParent(fileName);
                return true;
            }
        }

        internal sealed partial class RemovePathThunk
        {
            /// <summary>
            /// FileQuickieFileSystem.Remove hands in the path after cleaning it, so fileName
            /// already matches the keys of the existence and metadata caches.
            /// </summary>
            internal RemovePathThunk(FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            /// <summary>
            /// Deletes the cleaned path through the VFS, then drops it and its parent from the
            /// caches. A failed delete ends the async with its exception.
            /// </summary>
            public override FSharpAsync<Errno> Invoke(Unit _)
            {
                FSharpAsync<Unit> delete = ((IFileSystem)@this.coreClient.Model.VFS).Delete(fileName);
                // The delete yields only unit, so the Errno comes from RemovePathAsync, which runs
                // after it. An exception from the delete skips that step.
                return AsyncPrimitives.MakeAsync(new BindErrnoAsync(delete, new RemovePathAsync(@this, fileName)));
            }
        }
    }
}

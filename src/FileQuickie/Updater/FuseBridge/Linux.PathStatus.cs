/*
 * Builds the F# asynchronous pipeline that answers a stat-style query for a path with an optional
 * Mono.Unix.Native.Stat. The path is first cleaned against the file system's model, then a cached
 * pair of flags decides the outcome: the first flag gives a directory stat, the second leads to a
 * cached FileMetaData lookup that becomes a regular-file stat carrying the size, and neither gives
 * None. Both lookups go through GetOrCreateAsync, so the factory objects here run only when the
 * key is absent from the cache. Each step is a function object chained by AsyncPrimitives.Bind and
 * MakeAsync, holding what the next step needs in public fields. The remaining types drive a
 * resumable task loop over name and EntryMetadata pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Mono.Unix.Native;
using Service;

namespace FileQuickie.Updater.FuseBridge
{
    static partial class Linux
    {
        internal sealed partial class ComputationTryWith : FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<global::Shared.FileMetaData>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            /// <summary>
            /// Wraps the metadata fetch so that any exception raised while it runs goes to a
            /// MetadataErrorHandler built with the same cache entry, instead of escaping straight
            /// to the caller of the cache factory.
            /// </summary>
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ComputationTryWith(global::Microsoft.Extensions.Caching.Memory.ICacheEntry entry, FSharpAsync<global::Shared.FileMetaData> computation)
            {
                // The cache entry being filled is kept so the error handler created in Invoke can
                // be given it.
                this.entry = entry;
                // The delayed fetch; it has not started yet and runs only when Invoke hands it to
                // TryWith.
                this.computation = computation;
            }
            
            /// <summary>
            /// Called by the async machinery with the continuation context; the result or the
            /// handler's outcome is delivered through ctxt rather than returned.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<global::Shared.FileMetaData> ctxt)
            {
                // A new handler is created on every invocation, each bound to the stored entry, so
                // a failure is reported against the entry that the cache factory is populating.
                return AsyncPrimitives.TryWith<global::Shared.FileMetaData>(ctxt, computation, new MetadataErrorHandler(entry));
            }
        }

        /// <summary>
        /// Deferred body of the cache factory for file metadata: nothing runs until Invoke is
        /// called with unit by the async builder's Delay.
        /// </summary>
        [global::System.Serializable]
        internal sealed class DelayedFileMetaLoader : FSharpFunc<Unit, FSharpAsync<global::Shared.FileMetaData>>
        {
            /// <summary>
            /// The owning file system; passed on unchanged to FetchMetadata.
            /// </summary>
            public global::Service.FileQuickieFileSystem @this;
        
            /// <summary>
            /// Cleaned file name, used as the cache key upstream and forwarded to the fetch.
            /// </summary>
            public string fileName;

            /// <summary>
            /// Entry created by the cache for this key; shared by the fetch and the error handler.
            /// </summary>
            public global::Microsoft.Extensions.Caching.Memory.ICacheEntry entry;

            internal DelayedFileMetaLoader(global::Service.FileQuickieFileSystem @this, string fileName, global::Microsoft.Extensions.Caching.Memory.ICacheEntry entry)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.entry = entry;
            }
            
            /// <summary>
            /// Produces the protected fetch: a delayed FetchMetadata wrapped by ComputationTryWith.
            /// </summary>
            public override FSharpAsync<global::Shared.FileMetaData> Invoke(Unit _)
            {
                // Delay keeps FetchMetadata from doing any work until the resulting async is
                // actually run.
                FSharpAsync<global::Shared.FileMetaData> result = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Shared.FileMetaData>(new FetchMetadata(@this, fileName, entry));
                // Wrapping in ComputationTryWith is what attaches the error handler; returning the
                // delayed fetch directly would let exceptions reach the cache caller unhandled.
                return AsyncPrimitives.MakeAsync<global::Shared.FileMetaData>(new ComputationTryWith(entry, result));
            }
        }

        /// <summary>
        /// Factory passed to GetOrCreateAsync for the file-metadata cache; it captures the file
        /// system and file name so the cache entry alone is enough to start the load.
        /// </summary>
        [Serializable]
        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
        [global::System.Runtime.CompilerServices.SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class CacheEntryStarter 
        {
            /// <summary>
            /// Source of the metadata fetch, forwarded into DelayedFileMetaLoader.
            /// </summary>
            public global::Service.FileQuickieFileSystem @this;
        
            public string fileName;

            /// <summary>
            /// Stores what the factory needs, since the cache calls the factory with only the
            /// entry.
            /// </summary>
            internal CacheEntryStarter(global::Service.FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            /// <summary>
            /// Called by the cache only on a miss for this key, with the new entry; returns the
            /// Task the cache awaits and stores.
            /// </summary>
            internal Task<global::Shared.FileMetaData> Invoke(ICacheEntry entry)
            {
                // Delay means the loader builds its pipeline only when the async is started on the
                // next line.
                FSharpAsync<global::Shared.FileMetaData> result = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Shared.FileMetaData>(new DelayedFileMetaLoader(@this, fileName, entry));
                // StartImmediateAsTask runs the async on the calling thread until its first real
                // asynchronous wait, then returns a Task; null passes no cancellation token.
                return FSharpAsync.StartImmediateAsTask<global::Shared.FileMetaData>(result, null);
            }
        }

        /// <summary>
        /// Async that completes at once with a fixed optional stat; FileMetaToStat uses it to
        /// report None when no metadata exists.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StatOptionSuccess : FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            /// <summary>
            /// The stored result; a null value is how F# represents None for an option.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<global::Mono.Unix.Native.Stat> value;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal StatOptionSuccess(FSharpOption<global::Mono.Unix.Native.Stat> value)
            {
                this.value = value;
            }

            /// <summary>
            /// Completes synchronously: the stored value goes straight to the success continuation
            /// in ctxt without any waiting.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>> ctxt)
            {
                return AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>.Success(ctxt, value);
            }
        }


        /// <summary>
        /// Same immediate-success shape as StatOptionSuccess, used by FileMetaToStat for the Some
        /// case carrying the file stat.
        /// </summary>
        [global::System.Serializable]
        internal sealed class FileStatSuccess : FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<global::Mono.Unix.Native.Stat> value;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FileStatSuccess(FSharpOption<global::Mono.Unix.Native.Stat> value)
            {
                this.value = value;
            }

            /// <summary>
            /// Hands the stored Some(stat) to the success continuation without suspending.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>> ctxt)
            {
                return AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>.Success(ctxt, value);
            }
        }
        
        /// <summary>
        /// Converts loaded FileMetaData into the optional stat returned for a regular file; it
        /// holds no state, so a single shared Instance is reused.
        /// </summary>
        [global::System.Serializable]
        internal sealed class FileMetaToStat : FSharpFunc<global::Shared.FileMetaData, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FileMetaToStat()
            {
            }
            
            /// <summary>
            /// A null fInfo means no metadata was found and gives None; otherwise it gives a file
            /// stat whose size is fInfo.Size.
            /// </summary>
            public override FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>> Invoke(global::Shared.FileMetaData fInfo)
            {
                FSharpOption<global::Mono.Unix.Native.Stat> result;
                // Guards the property read below; without it a missing record would throw instead
                // of reporting the path as absent.
                if (fInfo == null)
                {
                    result = null;
                    return AsyncPrimitives.MakeAsync(new StatOptionSuccess(result));
                }
                
                // Only mode, link count and size are set; every other Stat field keeps its default
                // value.
                global::Mono.Unix.Native.Stat stat = new global::Mono.Unix.Native.Stat
                {
                        // S_IFREG marks a regular file, and octal 0777 gives read, write and
                        // execute to owner, group and others, which is 511 in decimal.
                        st_mode = (FilePermissions.S_IFREG | NativeConvert.FromOctalPermissionString("0777")),
                        st_nlink = 1, st_size = fInfo.Size
                };
                // Wrapped as Some so callers can tell an existing file apart from the None
                // returned for missing metadata.
                result = FSharpOption<global::Mono.Unix.Native.Stat>.Some(stat);
                return AsyncPrimitives.MakeAsync(new FileStatSuccess(result));
            }
            
            /// <summary>
            /// Shared instance reused for every file lookup, since the conversion depends only on
            /// its argument.
            /// </summary>
            internal static readonly FileMetaToStat Instance = new FileMetaToStat();
        }
        
        /// <summary>
        /// Runs the cached metadata computation and feeds its result into the binder, here always
        /// FileMetaToStat.Instance, yielding the optional stat.
        /// </summary>
        [Serializable]
        internal sealed class StatBindContinuation : FSharpFunc<AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>, AsyncReturn>
        {
            /// <summary>
            /// Awaited cache lookup for file metadata; it starts only when Invoke runs.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<global::Shared.FileMetaData> computation;
            
            /// <summary>
            /// Maps the metadata result to the next async step.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<global::Shared.FileMetaData, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> binder;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal StatBindContinuation(FSharpAsync<global::Shared.FileMetaData> computation, FSharpFunc<global::Shared.FileMetaData, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>> ctxt)
            {
                // Bind runs computation first and calls binder with its result; a failure in
                // computation skips the binder and goes to the error continuation.
                return AsyncPrimitives.Bind<FSharpOption<global::Mono.Unix.Native.Stat>, global::Shared.FileMetaData>(ctxt, computation, binder);
            }
        }
        
        /// <summary>
        /// Immediate-success async for the case where the path is neither a directory nor a file;
        /// it carries None.
        /// </summary>
        [Serializable]
        internal sealed class MissingStatResult : FSharpFunc<AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>, AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<global::Mono.Unix.Native.Stat> value;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal MissingStatResult(FSharpOption<global::Mono.Unix.Native.Stat> value)
            {
                this.value = value;
            }
            
            /// <summary>
            /// Delivers the stored value, null meaning None, to the success continuation at once.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>> ctxt)
            {
                return AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>.Success(ctxt, value);
            }
        }
        
        /// <summary>
        /// Decides the stat from the cached existence pair: Item1 selects a directory, Item2
        /// selects a file, and neither selects None.
        /// </summary>
        [Serializable]
        internal sealed class ExistenceToStat : FSharpFunc<global::System.Tuple<bool, bool>, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>>
        {
            public global::Service.FileQuickieFileSystem @this;
        
            public string fileName;

            internal ExistenceToStat(global::Service.FileQuickieFileSystem @this, string fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            /// <summary>
            /// Item1 is tested first, so a pair with both flags true is reported as a directory and
            /// file metadata is never loaded for it.
            /// </summary>
            public override FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>> Invoke(global::System.Tuple<bool, bool> existence)
            {
                // Read before the branches although it is needed only when Item1 is false.
                bool isFile = existence.Item2;
                FSharpOption<global::Mono.Unix.Native.Stat> result;
                if (existence.Item1)
                {
                    // A directory stat carries no size; only mode and link count are set.
                    Stat stat = new global::Mono.Unix.Native.Stat
                    {
                        // S_IFDIR marks a directory with 0777 permissions; a link count of 2
                        // follows the usual POSIX count of a directory's own entry plus its dot
                        // entry.
                        st_mode = (FilePermissions.S_IFDIR | NativeConvert.FromOctalPermissionString("0777")),
                        st_nlink = 2
                    };
                    result = FSharpOption<global::Mono.Unix.Native.Stat>.Some(stat);
                    return AsyncPrimitives.MakeAsync(new StatOptionResult(result));
                }
                // Only reached when Item1 is false; a file needs its size, so metadata has to be
                // loaded.
                if (isFile)
                {
                    // Looks up file metadata in cacheInfoProvider under the cleaned file name; on
                    // a miss CacheEntryStarter loads it, otherwise the stored value is returned
                    // without reloading.
                    FSharpAsync<global::Shared.FileMetaData> computation = global::Microsoft.FSharp.Control.FSharpAsync
                    .AwaitTask<global::Shared.FileMetaData>(global::Microsoft.Extensions.Caching.Memory.CacheExtensions
                        .GetOrCreateAsync<global::Shared.FileMetaData>(@this.cacheInfoProvider, fileName, new global::System.Func<global::Microsoft.Extensions.Caching.Memory.ICacheEntry, global::System.Threading.Tasks.Task<global::Shared.FileMetaData>>(new CacheEntryStarter(this.@this, this.fileName).Invoke)));
                    // Converter from metadata to stat; a null record becomes None.
                    FSharpFunc<global::Shared.FileMetaData, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> toStat = FileMetaToStat.Instance;
                    // Nothing runs yet: the cache lookup and the conversion happen only when this
                    // async is executed by the caller.
                    return AsyncPrimitives.MakeAsync(new StatBindContinuation(computation, toStat));
                }
                else
                {
                    // Neither flag is set, so the path is reported as absent with None.
                    result = null;
                    return AsyncPrimitives.MakeAsync(new MissingStatResult(result));
                }
            }
        }
        
        /// <summary>
        /// Runs the cached existence lookup and passes the flag pair to ExistenceToStat.
        /// </summary>
        [Serializable]
        internal sealed class ExistenceBindContinuation : FSharpFunc<AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>>, AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpAsync<global::System.Tuple<bool, bool>> computation;
            
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<global::System.Tuple<bool, bool>, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> binder;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal ExistenceBindContinuation(FSharpAsync<global::System.Tuple<bool, bool>> computation, FSharpFunc<global::System.Tuple<bool, bool>, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            /// <summary>
            /// Entry point the async machinery calls with the continuation context for the final
            /// optional stat.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<global::Mono.Unix.Native.Stat>> ctxt)
            {
                // The existence lookup completes before ExistenceToStat runs, so the binder always
                // sees the resolved pair; a failed lookup bypasses the binder.
                return AsyncPrimitives.Bind<FSharpOption<global::Mono.Unix.Native.Stat>, global::System.Tuple<bool, bool>>(ctxt, computation, binder);
            }
        }
        
        /// <summary>
        /// Top of the stat pipeline for a raw path, delayed until Invoke is called with unit.
        /// </summary>
        [Serializable]
        internal sealed class PathStatLoader : FSharpFunc<Unit, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>>
        {
            public global::Service.FileQuickieFileSystem @this;
        
            public string path;

            internal PathStatLoader(global::Service.FileQuickieFileSystem @this, string path)
            {
                this.@this = @this;
                this.path = path;
            }

            /// <summary>
            /// Returns an async that yields Some(stat) for a directory or file and None otherwise,
            /// following the chain through ExistenceBindContinuation and ExistenceToStat.
            /// </summary>
            public override FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>> Invoke(Unit _)
            {
                // The cleaned name is the key for both caches and is the name passed down, so both
                // lookups agree on one key for the same path.
                string fileName = ServiceHelper.fileNameCleaner(@this.coreClient.Model, path);
                // Reads the directory and file flags from cacheEntryExistsProvider; on a miss
                // StartExistenceCheck is invoked to produce them for this key.
                FSharpAsync<global::System.Tuple<bool, bool>> computation = global::Microsoft.FSharp.Control.FSharpAsync
                    .AwaitTask<global::System.Tuple<bool, bool>>((global::System.Threading.Tasks.Task<global::System.Tuple<bool, bool>>)global::Microsoft.Extensions.Caching.Memory.CacheExtensions
                        .GetOrCreateAsync<global::System.Tuple<bool, bool>>(@this.cacheEntryExistsProvider, fileName, new global::System.Func<global::Microsoft.Extensions.Caching.Memory.ICacheEntry, global::System.Threading.Tasks.Task<global::System.Tuple<bool, bool>>>(new StartExistenceCheck(@this, fileName).Invoke)));
                // Captures the file system and cleaned name so the file branch can query the
                // metadata cache.
                FSharpFunc<global::System.Tuple<bool, bool>, FSharpAsync<FSharpOption<global::Mono.Unix.Native.Stat>>> binder = new ExistenceToStat(@this, fileName);
                // MakeAsync wraps the bind so no cache work starts until the returned async is
                // run.
                return AsyncPrimitives.MakeAsync(new ExistenceBindContinuation(computation, binder));
            }
        }

        /// <summary>
        /// Immediate-success async carrying an already-known FileMetaData value.
        /// </summary>
        [Serializable]
        internal sealed class FileMetaSuccess : FSharpFunc<AsyncActivation<global::Shared.FileMetaData>, AsyncReturn>
        {
            public global::Shared.FileMetaData fInfo;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal FileMetaSuccess(global::Shared.FileMetaData fInfo)
            {
                this.fInfo = fInfo;
            }
            
            public override AsyncReturn Invoke(AsyncActivation<global::Shared.FileMetaData> ctxt)
            {
                return AsyncActivation<global::Shared.FileMetaData>.Success(ctxt, fInfo);
            }
        }
        
        /// <summary>
        /// Deferred body for seeding the metadata cache with an existing value: it sets the entry's
        /// expiry and returns that value.
        /// </summary>
        [Serializable]
        internal sealed class SlidingExpirationLoader : FSharpFunc<Unit, FSharpAsync<global::Shared.FileMetaData>>
        {
            public global::Shared.FileMetaData fInfo;
            
            public global::Microsoft.Extensions.Caching.Memory.ICacheEntry entry;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal SlidingExpirationLoader(global::Shared.FileMetaData fInfo, global::Microsoft.Extensions.Caching.Memory.ICacheEntry entry)
            {
                this.fInfo = fInfo;
                this.entry = entry;
            }
            
            /// <summary>
            /// Runs when the delayed async starts; setting the expiry before returning keeps the
            /// policy attached to the value the cache stores.
            /// </summary>
            public override FSharpAsync<global::Shared.FileMetaData> Invoke(Unit _)
            {
                // Sliding expiration of 10 seconds: the entry stays while it is read at least once
                // every 10 seconds and is evicted after 10 seconds without access.
                entry.SlidingExpiration = TimeSpan.FromSeconds(10.0);
                return AsyncPrimitives.MakeAsync(new FileMetaSuccess(fInfo));
            }
        }

        /// <summary>
        /// Cache factory that stores a given FileMetaData rather than fetching one; it captures the
        /// value so the entry alone is enough.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class FileMetaFactory 
        {
            public global::Shared.FileMetaData fInfo;

            public FileMetaFactory(global::Shared.FileMetaData fInfo)
            {
                this.fInfo = fInfo;
            }
            
            /// <summary>
            /// Called by the cache with the new entry; returns a Task that completes with fInfo
            /// once the sliding expiration is set.
            /// </summary>
            internal Task<global::Shared.FileMetaData> Invoke(ICacheEntry entry)
            {
                // Delay defers setting the expiration until the async starts on the next line.
                FSharpAsync<global::Shared.FileMetaData> result = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<global::Shared.FileMetaData>(new SlidingExpirationLoader(fInfo, entry));
                // StartImmediateAsTask runs synchronously on the calling thread here, because the
                // loader never waits, so the Task is already finished when returned.
                return FSharpAsync.StartImmediateAsTask<global::Shared.FileMetaData>(result, null);
            }
        }

        /// <summary>
        /// Step of the resumable entry-metadata task that does nothing; returning true tells the
        /// state machine the step completed without suspending.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal static class CompleteStateMachineStep 
        {
            /// <summary>
            /// Leaves the state machine unchanged and reports completion.
            /// </summary>
            internal static bool Invoke(ref ResumableStateMachine<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>> sm)
            {
                return true;
            }
        }

        /// <summary>
        /// Another no-op step that reports completion, so execution continues with the next piece
        /// of resumable code.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal static class ContinueStateMachineStep 
        {
            /// <summary>
            /// True means done; false would signal a suspension waiting to be resumed.
            /// </summary>
            internal static bool Invoke(ref ResumableStateMachine<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>> sm)
            {
                return true;
            }
        }

        /// <summary>
        /// Loop body of the resumable entry-metadata task: it takes the enumerator's current pair
        /// and runs the code BindFunc builds for it.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class EntryMetadataIterationBody
        {
            /// <summary>
            /// Curried function taking the name and then the EntryMetadata and giving the resumable
            /// code for that item.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<global::Shared.EntryMetadata, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>> BindFunc;
        
            /// <summary>
            /// Shared with the loop's MoveNext condition, so Current here is the item that the last
            /// MoveNext advanced to.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IEnumerator<global::System.Tuple<string, global::Shared.EntryMetadata> > Enumerator;

            public EntryMetadataIterationBody(FSharpFunc<string, FSharpFunc<global::Shared.EntryMetadata, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>> bindFunc, IEnumerator<global::System.Tuple<string, global::Shared.EntryMetadata> > enumerator)
            {
                this.BindFunc = bindFunc;
                this.Enumerator = enumerator;
            }
            
            /// <summary>
            /// Must run only after MoveNext has returned true; otherwise Current has no valid item.
            /// </summary>
            internal bool Invoke(ref ResumableStateMachine<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>> sm)
            {
                // Each element is a pair of a name string and its EntryMetadata.
                global::System.Tuple<string, global::Shared.EntryMetadata> current = this.Enumerator.Current;
                // InvokeFast applies both curried arguments in one call, and the resulting code
                // runs on the same state machine; its return value says whether the body finished
                // or suspended.
                return FSharpFunc<string, global::Shared.EntryMetadata>.InvokeFast<ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>(this.BindFunc, current.Item1, current.Item2)(ref sm);
            }
        }
    
        /// <summary>
        /// Loop condition for EntryWhileLoop, advancing the shared enumerator once per iteration.
        /// </summary>
        [Serializable]
        internal sealed class EntryEnumeratorMoveNext : FSharpFunc<Unit, bool>
        {
            
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IEnumerator<global::System.Tuple<string, global::Shared.EntryMetadata> > Enumerator;
            
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal EntryEnumeratorMoveNext(IEnumerator<global::System.Tuple<string, global::Shared.EntryMetadata> > enumerator)
            {
                this.Enumerator = enumerator;
            }
        
            /// <summary>
            /// Each call moves to the next pair; false ends the loop, so an empty sequence runs the
            /// body zero times.
            /// </summary>
            public override bool Invoke(Unit _)
            {
                return Enumerator.MoveNext();
            }
        }
        
        /// <summary>
        /// Drives the entry-metadata loop: it repeats the body while the enumerator still has
        /// items.
        /// </summary>
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        [Serializable]
        internal sealed class EntryWhileLoop
        {
            /// <summary>
            /// Same enumerator instance used by the body, which keeps the condition and Current in
            /// step.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public IEnumerator<Tuple<string, global::Shared.EntryMetadata> > Enumerator;

            /// <summary>
            /// Resumable code run once per item, typically an EntryMetadataIterationBody.
            /// </summary>
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit> body;
            
            public EntryWhileLoop(IEnumerator<Tuple<string, global::Shared.EntryMetadata> > enumerator, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit> body)
            {
                this.Enumerator = enumerator;
                this.body = body;
            }
            
            /// <summary>
            /// Returns true once the loop has run to completion, or false when the body suspends so
            /// the machine can resume it later.
            /// </summary>
            internal bool Invoke(ref ResumableStateMachine<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>> sm)
            {
                // WhileDynamic checks the condition before each iteration and can resume a
                // suspended body without calling MoveNext again.
                return ResumableCode.WhileDynamic<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>>(ref sm, new EntryEnumeratorMoveNext(Enumerator), this.body);
            }
        }

        [Serializable]
        internal sealed partial class EntryEnumeratorBinder : FSharpFunc<IEnumerator<global::System.Tuple<string, global::Shared.EntryMetadata> >, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>
        {
            /// <summary>
            /// Curried function from a name and EntryMetadata to the resumable code run for that
            /// pair, kept to build the per-item loop body.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<global::Shared.EntryMetadata, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>> Binder;
        
            [global::System.Diagnostics.DebuggerNonUserCode]
            internal EntryEnumeratorBinder(FSharpFunc<string, FSharpFunc<global::Shared.EntryMetadata, ResumableCode<TaskStateMachineData<Tuple<string, global::Shared.EntryMetadata>[]>, Unit>>> binder)
            {
                this.Binder = binder;
            }
        }
    }
}

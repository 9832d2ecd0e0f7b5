/*
 * Builds the asynchronous steps behind a FUSE release call, a cached path-existence probe and a
 * path removal, each as a chain of F# async closures. Every chain is joined by a Bind class whose
 * Invoke calls AsyncPrimitives.Bind: it runs one computation, then hands that result to a binder,
 * which builds the next computation. Release looks up the open handle, rents and flushes its
 * stream if the handle is known, and then yields an Errno. The existence probe yields a (directory
 * exists, file exists) pair, and it checks first whichever kind the path's last segment suggests,
 * skipping the second check when the first succeeds. Removal calls removeAndParent and reports 0.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Mono.Unix;
using Mono.Unix.Native;
using Service;
using Mono.Fuse.NETStandard;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using FileQuickie.Domain;
using FileQuickie;
using FileQuickie.Dependencies;
using FileQuickie.Streams;
using Provider = System.String;
using Path = System.String;
using Owner = System.String;
using Latest = System.Boolean;

namespace FileQuickie.Updater.FuseBridge
{
    internal static partial class Linux
    {
        internal sealed partial class ErrnoAsyncThunk : FSharpFunc<Unit, FSharpAsync<Errno>>
        {
            /// <summary>
            /// Ignores its unit argument and returns the stored computation2 itself, so every call
            /// hands back the same Errno computation.
            /// </summary>
            public override FSharpAsync<Errno> Invoke(Unit _)
            {
                return computation2;
            }
        }

        /// <summary>
        /// Activation for the release chain: Bind runs computation1 to completion, then calls part2
        /// with its unit result, and the Errno that part2's computation produces is what ctxt
        /// receives.
        /// </summary>
        [Serializable]
        internal sealed class BindErrnoContinuation : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation1;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Errno>> part2;

            internal BindErrnoContinuation(FSharpAsync<Unit> computation1, FSharpFunc<Unit, FSharpAsync<Errno>> part2)
            {
                this.computation1 = computation1;
                this.part2 = part2;
            }

            public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation1, part2);
            }
        }

        /// <summary>
        /// Deferred body of release: when invoked, it builds the flush step for the handle in fi
        /// and then the Errno step, and it touches nothing until the async is started.
        /// </summary>
        [Serializable]
        internal sealed class ReleaseHandleAsync : FSharpFunc<Unit, FSharpAsync<Errno>>
        {
            public Service.FileQuickieFileSystem @this;
            public OpenedPathInfo fi;
            /// <summary>
            /// Mutable cell shared with StreamFlushStep, so the rented stream can be seen outside
            /// this closure once the rent completes.
            /// </summary>
            public FSharpRef<FSharpOption<IStream>> rentedStream;

            internal ReleaseHandleAsync(Service.FileQuickieFileSystem @this, OpenedPathInfo fi, FSharpRef<FSharpOption<IStream>> rentedStream)
            {
                this.@this = @this;
                this.fi = fi;
                this.rentedStream = rentedStream;
            }

            public override FSharpAsync<Errno> Invoke(Unit _)
            {
                // Starts as null and is filled only when the handle is found; StreamFlushStep
                // receives this same ref cell rather than a copy of the context.
                FSharpRef<ServiceHelper.Context> context = new FSharpRef<ServiceHelper.Context>(null);
                FSharpAsync<Unit> computation1;
                // A handle missing from the table is not treated as an error: the first step
                // becomes an empty computation and the Errno step still runs.
                if (this.@this.handles.TryGetValue(this.fi.Handle, out var current))
                {
                    context.contents = current;
                    // The stream is rented before the release body runs, and StreamFlushStep keeps
                    // it in rentedStream, flushes it and gives it back to the context. The bind
                    // below makes sure the rent finishes before the body starts.
                    FSharpAsync<IStream> rentStream = context.contents.RentStreamAsync();
                    FSharpFunc<IStream, FSharpAsync<Unit>> keepStream = new StreamFlushStep(this.rentedStream, context);
                    computation1 = AsyncPrimitives.MakeAsync(new UnitBindStream(rentStream, keepStream));
                }
                else
                {
                    computation1 = ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }

                // Delay postpones building the ZeroErrnoResult computation until the flush step
                // has finished.
                FSharpAsync<Errno> computation2 = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(ZeroErrnoResult.Instance);
                FSharpFunc<Unit, FSharpAsync<Errno>> part2 = new ErrnoAsyncThunk(computation2);
                // Binding computation1 before part2 makes the Errno result come only after the
                // stream has been rented and flushed.
                return AsyncPrimitives.MakeAsync(new BindErrnoContinuation(computation1, part2));
            }
        }

        /// <summary>
        /// Completes at once with false; it holds no state, so one shared instance serves every
        /// use.
        /// </summary>
        [Serializable]
        internal sealed class FalseBoolActivation : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
        {
            internal FalseBoolActivation()
            {
            }
            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return AsyncActivation<bool>.Success(ctxt, false);
            }

            internal static readonly FalseBoolActivation Instance = new FalseBoolActivation();
        }

        [Serializable]
        internal sealed class FalseAsyncThunk : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            internal FalseAsyncThunk()
            {
            }
            public override FSharpAsync<bool> Invoke(Unit _)
            {
                return AsyncPrimitives.MakeAsync(FalseBoolActivation.Instance);
            }

            internal static readonly FalseAsyncThunk Instance = new FalseAsyncThunk();
        }

        /// <summary>
        /// Completes at once with the tuple captured at construction.
        /// </summary>
        [Serializable]
        internal sealed class PairSuccessActivation : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<bool, bool> value;

            internal PairSuccessActivation(Tuple<bool, bool> value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncActivation<Tuple<bool, bool>>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Captures dExists from the first check and receives fExists from the second, always
        /// ordering the tuple as (directory, file).
        /// </summary>
        [Serializable]
        internal sealed class PairWithDirectoryExists : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public bool dExists;

            internal PairWithDirectoryExists(bool dExists)
            {
                this.dExists = dExists;
            }
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool fExists)
            {
                Tuple<bool, bool> value = new Tuple<bool, bool>(dExists, fExists);
                return AsyncPrimitives.MakeAsync(new PairSuccessActivation(value));
            }
        }

        [Serializable]
        internal sealed class BindDirectoryExistsPair : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindDirectoryExistsPair(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Second step of the directory-first order; it receives the directory result and decides
        /// whether a file check is still needed.
        /// </summary>
        [Serializable]
        internal sealed class ResolveFileExists : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public Path fileName;

            internal ResolveFileExists(Service.FileQuickieFileSystem @this, Path fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool dExists)
            {
                // A path is not reported as both kinds: if dExists is true the file check is
                // replaced by false, giving (true, false); if it is false the VFS is asked, giving
                // for example (false, true) for an existing file.
                FSharpAsync<bool> computation = dExists
                                    ? ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FalseAsyncThunk.Instance)
                                    : ((IFileSystem)@this.coreClient.Model.VFS).FileExists(fileName);
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder = new PairWithDirectoryExists(dExists);
                return AsyncPrimitives.MakeAsync(new BindDirectoryExistsPair(computation, binder));
            }
        }

        /// <summary>
        /// Outer bind of the directory-first order: runs DirectoryExists, then passes its result to
        /// ResolveFileExists.
        /// </summary>
        [Serializable]
        internal sealed class BindDirectoryExistence : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindDirectoryExistence(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Same behaviour as FalseBoolActivation, kept as a separate singleton for the file-first
        /// order.
        /// </summary>
        [Serializable]
        internal sealed class FalseValueActivation : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
        {
            internal FalseValueActivation()
            {
            }
            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return AsyncActivation<bool>.Success(ctxt, false);
            }

            internal static readonly FalseValueActivation Instance = new FalseValueActivation();
        }

        [Serializable]
        internal sealed class FalseAsyncValue : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            internal FalseAsyncValue()
            {
            }
            public override FSharpAsync<bool> Invoke(Unit _)
            {
                return AsyncPrimitives.MakeAsync(FalseValueActivation.Instance);
            }

            internal static readonly FalseAsyncValue Instance = new FalseAsyncValue();
        }

        /// <summary>
        /// Completes at once with the captured (directory, file) tuple.
        /// </summary>
        [Serializable]
        internal sealed class PairValueActivation : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Tuple<bool, bool> value;

            internal PairValueActivation(Tuple<bool, bool> value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncActivation<Tuple<bool, bool>>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Captures fExists from the first check and receives dExists, still building (dExists,
        /// fExists) so both orders give the same tuple layout.
        /// </summary>
        [Serializable]
        internal sealed class PairWithFileExists : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public bool fExists;

            internal PairWithFileExists(bool fExists)
            {
                this.fExists = fExists;
            }
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool dExists)
            {
                Tuple<bool, bool> value = new Tuple<bool, bool>(dExists, fExists);
                return AsyncPrimitives.MakeAsync(new PairValueActivation(value));
            }
        }

        [Serializable]
        internal sealed class BindDirectoryResolution : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindDirectoryResolution(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Second step of the file-first order; it receives the file result and decides whether a
        /// directory check is still needed.
        /// </summary>
        [Serializable]
        internal sealed class ResolveDirectoryExists : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public Path fileName;

            internal ResolveDirectoryExists(Service.FileQuickieFileSystem @this, Path fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool fExists)
            {
                // If fExists is true, the directory check becomes false and the result is (false,
                // true); otherwise the VFS is asked whether a directory exists, e.g. (true, false)
                // for a folder whose name has a dot.
                FSharpAsync<bool> computation = fExists
                                    ? ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FalseAsyncValue.Instance)
                                    : ((IFileSystem)@this.coreClient.Model.VFS).DirectoryExists(fileName);
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder = new PairWithFileExists(fExists);
                return AsyncPrimitives.MakeAsync(new BindDirectoryResolution(computation, binder));
            }
        }

        /// <summary>
        /// Outer bind of the file-first order: runs FileExists, then passes its result to
        /// ResolveDirectoryExists.
        /// </summary>
        [Serializable]
        internal sealed class BindFileExistence : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<bool> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindFileExistence(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Runs as the cache-entry factory body, so the entry passed in is the one being created
        /// for fileName.
        /// </summary>
        [Serializable]
        internal sealed class PathExistenceCheck : FSharpFunc<Unit, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public Path fileName;
            public ICacheEntry entry;

            internal PathExistenceCheck(Service.FileQuickieFileSystem @this, Path fileName, ICacheEntry entry)
            {
                this.@this = @this;
                this.fileName = fileName;
                this.entry = entry;
            }

            public override FSharpAsync<Tuple<bool, bool>> Invoke(Unit _)
            {
                // A sliding expiration keeps the cached pair while it is read at least every 15
                // seconds; it is set here so it applies to this new entry.
                entry.SlidingExpiration = TimeSpan.FromSeconds(15.0);
                // Decides which check goes first. "/docs/readme.txt" has a dot in its last
                // segment, so it is checked as a file first; "/docs/", "/" and "" are checked as
                // directories first, and so is "/a.b/c" because its last segment "c" has no dot.
                // Last() cannot meet an empty array here, since any non-empty string not ending in
                // '/' keeps at least one segment.
                bool looksLikeFile = !(fileName.EndsWith('/') || string.Equals(fileName, "") || string.Equals(fileName, "/"))
                                     && fileName.Split('/', StringSplitOptions.RemoveEmptyEntries).Last().Contains('.');
                FSharpAsync<bool> computation;
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;
                // Directory-first order: DirectoryExists, then ResolveFileExists.
                if (!looksLikeFile)
                {
                    computation = ((IFileSystem)this.@this.coreClient.Model.VFS).DirectoryExists(fileName);
                    binder = new ResolveFileExists(this.@this, fileName);
                    return AsyncPrimitives.MakeAsync(new BindDirectoryExistence(computation, binder));
                }

                // File-first order: FileExists, then ResolveDirectoryExists.
                computation = ((IFileSystem)this.@this.coreClient.Model.VFS).FileExists(fileName);
                binder = new ResolveDirectoryExists(this.@this, fileName);
                return AsyncPrimitives.MakeAsync(new BindFileExistence(computation, binder));
            }
        }

        /// <summary>
        /// Adapter that turns the async existence probe into the Task that the memory cache factory
        /// returns.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class PathExistenceCacheFactory
        {
            public Service.FileQuickieFileSystem @this;
            public Path fileName;

            /// <summary>
            /// StartImmediateAsTask begins running the probe on the calling thread up to its first
            /// asynchronous wait; null passes no cancellation token.
            /// </summary>
            internal Task<Tuple<bool, bool>> Invoke(ICacheEntry entry)
            {
                FSharpAsync<Tuple<bool, bool>> check = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new PathExistenceCheck(this.@this, fileName, entry));
                return FSharpAsync.StartImmediateAsTask(check, null);
            }
        }

        /// <summary>
        /// Completes at once with the captured Errno.
        /// </summary>
        [Serializable]
        internal sealed class ErrnoSuccessActivation : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Errno value;

            internal ErrnoSuccessActivation(Errno value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt)
            {
                return AsyncActivation<Errno>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Removal body; nothing is removed until the async is started.
        /// </summary>
        [Serializable]
        internal sealed class RemovePathAsync : FSharpFunc<Unit, FSharpAsync<Errno>>
        {
            public Service.FileQuickieFileSystem @this;
            public Path fileName;

            internal RemovePathAsync(Service.FileQuickieFileSystem @this, Path fileName)
            {
                this.@this = @this;
                this.fileName = fileName;
            }

            public override FSharpAsync<Errno> Invoke(Unit _)
            {
                // Runs synchronously when the computation starts; an exception thrown here ends
                // the async with that exception instead of an Errno.
                @this.removeAndParent(fileName);
                // 0 is the FUSE success code, and it is returned after any removeAndParent call
                // that returns normally.
                Errno value = 0;
                return AsyncPrimitives.MakeAsync(new ErrnoSuccessActivation(value));
            }
        }

        /// <summary>
        /// Runs a unit computation, then the Errno computation its binder returns, and completes
        /// ctxt with that Errno.
        /// </summary>
        [Serializable]
        internal sealed class BindErrnoAsync : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpAsync<Unit> computation;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Unit, FSharpAsync<Errno>> binder;

            internal BindErrnoAsync(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Errno>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt)
            {
                return AsyncPrimitives.Bind(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Completes at once with the stored Errno.
        /// </summary>
        [Serializable]
        internal sealed class ErrnoValueActivation : FSharpFunc<AsyncActivation<Errno>, AsyncReturn>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Errno value;

            internal ErrnoValueActivation(Errno value)
            {
                this.value = value;
            }
            public override AsyncReturn Invoke(AsyncActivation<Errno> ctxt)
            {
                return AsyncActivation<Errno>.Success(ctxt, value);
            }
        }

        [Serializable]
        internal sealed partial class RemovePathThunk : FSharpFunc<Unit, FSharpAsync<Errno>>
        {
            /// <summary>
            /// The captured file system and path; fileName is a plain string, the same type that
            /// the Path alias names elsewhere.
            /// </summary>
            public Service.FileQuickieFileSystem @this;
            public string fileName;
        }
    }
}

/*
 * Answers two questions about a path against the VFS, as F# async computations built from closure
 * classes: does it exist as a directory and/or as a file, and what is its metadata. For existence,
 * StartExistenceCheck delays ResolvePathExistence and starts it as a Task. ResolvePathExistence
 * guesses file or directory from a dot in the last path segment and checks that kind first. It
 * runs the other check only when the first says false, and every path ends in a (dExists, fExists)
 * pair. FetchMetadata asks the VFS for metadata and passes it through an identity bind, while
 * HandleMetadataError and MetadataErrorHandler turn a failure into a null result. The entry points
 * also set the ICacheEntry's sliding expiration: 15 s for existence, 10 s for metadata and 1 ms
 * after a metadata error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FileQuickie.Dependencies;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Unix.Native;
using Shared;

namespace FileQuickie.Updater.FuseBridge
{
    internal static partial class Linux
    {
        /// <summary>
        /// Shrinks the entry's sliding expiration to 1 ms so the null stored for a failed lookup
        /// leaves the cache almost at once and the next request asks the VFS again. It then logs
        /// the message and yields null instead of rethrowing.
        /// </summary>
        internal static FSharpAsync<FileMetaData> HandleMetadataError(ICacheEntry entry, Exception e)
        {
            entry.SlidingExpiration = TimeSpan.FromMilliseconds(1.0);
            Console.Out.WriteLine($"Error Getting Metadata: {e.Message}");
            FileMetaData fallback = null;
            return AsyncPrimitives.MakeAsync<FileMetaData>(new MetadataValue(fallback));
        }

        /// <summary>
        /// Ignores the exception and yields NotFoundResult.Default as the Errno, so the result is
        /// the same whichever exception occurred.
        /// </summary>
        internal static FSharpAsync<Errno> ReadErrnoAsync(Exception _)
        {
            return AsyncPrimitives.MakeAsync<Errno>(NotFoundResult.Default);
        }

        /// <summary>
        /// Continuation that completes its activation with false at once; it holds no state, so the
        /// single Instance is shared.
        /// </summary>
        internal sealed class FalseActivation : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
        {
            internal FalseActivation()
            {
            }

            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return AsyncActivation<bool>.Success(ctxt, false);
            }

            internal static readonly FalseActivation Instance = new FalseActivation();
        }

        /// <summary>
        /// Delay body around FalseActivation, used by CheckFileAfterDirectory to stand in for the
        /// file check when the directory already exists.
        /// </summary>
        internal sealed class DelayedFalse : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            internal DelayedFalse()
            {
            }

            public override FSharpAsync<bool> Invoke(Unit _)
            {
                return AsyncPrimitives.MakeAsync<bool>(FalseActivation.Instance);
            }

            internal static readonly DelayedFalse Instance = new DelayedFalse();
        }

        /// <summary>
        /// Completes with the stored pair; a new instance is made per result because the pair
        /// differs each time.
        /// </summary>
        internal sealed class TupleResult : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public Tuple<bool, bool> value;

            internal TupleResult(Tuple<bool, bool> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncActivation<Tuple<bool, bool>>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Second binder of the directory-first path: it holds the directory answer captured
        /// earlier and, given the file answer, builds the pair.
        /// </summary>
        internal sealed class PairWithCheckedDirectory : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public bool dExists;

            internal PairWithCheckedDirectory(bool dExists)
            {
                this.dExists = dExists;
            }

            /// <summary>
            /// The pair is always ordered (dExists, fExists), matching the order
            /// PairWithCheckedFile builds.
            /// </summary>
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool fExists)
            {
                Tuple<bool, bool> pair = new Tuple<bool, bool>(dExists, fExists);
                return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new TupleResult(pair));
            }
        }

        /// <summary>
        /// Runs the file check and feeds its bool to PairWithCheckedDirectory through
        /// AsyncPrimitives.Bind, under the caller's activation context.
        /// </summary>
        internal sealed class BindFileCheckAfterDirectory : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public FSharpAsync<bool> computation;
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindFileCheckAfterDirectory(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind<Tuple<bool, bool>, bool>(ctxt, computation, binder);
            }
        }

        internal sealed partial class CheckFileAfterDirectory : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public string fileName;

            /// <summary>
            /// Example for "/docs": if DirectoryExists is true, the result is (true, false) and
            /// FileExists is never called. If it is false, FileExists decides between (false, true)
            /// and (false, false), so this path never yields (true, true).
            /// </summary>
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool dExists)
            {
                FSharpAsync<bool> fileCheck;
                if (dExists)
                {
                    // Delayed, so the false is produced when the bind runs rather than when the
                    // computation is built.
                    fileCheck = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(DelayedFalse.Instance);
                }
                else
                {
                    fileCheck = ((IFileSystem)this.@this.coreClient.Model.VFS).FileExists(fileName);
                }
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder = new PairWithCheckedDirectory(dExists);
                return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new BindFileCheckAfterDirectory(fileCheck, binder));
            }
        }

        /// <summary>
        /// Outer bind of the directory-first path: runs DirectoryExists and hands its answer to
        /// CheckFileAfterDirectory.
        /// </summary>
        internal sealed class BindFileExistsPair : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public FSharpAsync<bool> computation;
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindFileExistsPair(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind<Tuple<bool, bool>, bool>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Behaves like FalseActivation, but is a separate type used on the file-first path.
        /// </summary>
        internal sealed class FileFirstFalseActivation : FSharpFunc<AsyncActivation<bool>, AsyncReturn>
        {
            internal FileFirstFalseActivation()
            {
            }

            public override AsyncReturn Invoke(AsyncActivation<bool> ctxt)
            {
                return AsyncActivation<bool>.Success(ctxt, false);
            }

            internal static readonly FileFirstFalseActivation Instance = new FileFirstFalseActivation();
        }

        /// <summary>
        /// Delay body used by CheckDirectoryAfterFile to stand in for the directory check when the
        /// file exists.
        /// </summary>
        internal sealed class FileFirstDelayedFalse : FSharpFunc<Unit, FSharpAsync<bool>>
        {
            internal FileFirstDelayedFalse()
            {
            }

            public override FSharpAsync<bool> Invoke(Unit _)
            {
                return AsyncPrimitives.MakeAsync<bool>(FileFirstFalseActivation.Instance);
            }

            internal static readonly FileFirstDelayedFalse Instance = new FileFirstDelayedFalse();
        }

        /// <summary>
        /// Completes with the stored pair for the file-first path; one instance per result.
        /// </summary>
        internal sealed class FileFirstTupleResult : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public Tuple<bool, bool> value;

            internal FileFirstTupleResult(Tuple<bool, bool> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncActivation<Tuple<bool, bool>>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Second binder of the file-first path: it keeps the file answer and, given the directory
        /// answer, builds the pair.
        /// </summary>
        internal sealed class PairWithCheckedFile : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public bool fExists;

            internal PairWithCheckedFile(bool fExists)
            {
                this.fExists = fExists;
            }

            /// <summary>
            /// Builds the pair in the same (dExists, fExists) order as PairWithCheckedDirectory,
            /// though here the file was checked first.
            /// </summary>
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool dExists)
            {
                Tuple<bool, bool> pair = new Tuple<bool, bool>(dExists, fExists);
                return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new FileFirstTupleResult(pair));
            }
        }

        /// <summary>
        /// Runs the directory check and passes its bool to PairWithCheckedFile through
        /// AsyncPrimitives.Bind.
        /// </summary>
        internal sealed class BindDirectoryFilePair : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public FSharpAsync<bool> computation;
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindDirectoryFilePair(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind<Tuple<bool, bool>, bool>(ctxt, computation, binder);
            }
        }

        internal sealed partial class CheckDirectoryAfterFile : FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public string fileName;

            /// <summary>
            /// Mirror of CheckFileAfterDirectory. For example, if "/a/b.txt" exists as a file, the
            /// result is (false, true) and DirectoryExists is never called; otherwise
            /// DirectoryExists alone sets dExists.
            /// </summary>
            public override FSharpAsync<Tuple<bool, bool>> Invoke(bool fExists)
            {
                FSharpAsync<bool> directoryCheck;
                if (fExists)
                {
                    directoryCheck = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<bool>(FileFirstDelayedFalse.Instance);
                }
                else
                {
                    directoryCheck = ((IFileSystem)this.@this.coreClient.Model.VFS).DirectoryExists(fileName);
                }
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder = new PairWithCheckedFile(fExists);
                return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new BindDirectoryFilePair(directoryCheck, binder));
            }
        }

        /// <summary>
        /// Outer bind of the file-first path: runs FileExists, then passes its answer to
        /// CheckDirectoryAfterFile.
        /// </summary>
        internal sealed class BindFileDirectoryPair : FSharpFunc<AsyncActivation<Tuple<bool, bool>>, AsyncReturn>
        {
            public FSharpAsync<bool> computation;
            public FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;

            internal BindFileDirectoryPair(FSharpAsync<bool> computation, FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<Tuple<bool, bool>> ctxt)
            {
                return AsyncPrimitives.Bind<Tuple<bool, bool>, bool>(ctxt, computation, binder);
            }
        }

        internal sealed partial class ResolvePathExistence : FSharpFunc<Unit, FSharpAsync<Tuple<bool, bool>>>
        {
            public Service.FileQuickieFileSystem @this;
            public string fileName;
            public ICacheEntry entry;

            public override FSharpAsync<Tuple<bool, bool>> Invoke(Unit _)
            {
                // Sets the lifetime of the cache entry this result fills: once it goes unread for
                // 15 s it is evicted, and the next lookup asks the VFS again.
                entry.SlidingExpiration = TimeSpan.FromSeconds(15.0);
                bool looksLikeFile = false;
                // Empty string, "/" and any path ending in '/' are treated as directories. Past
                // this guard the string ends in a non-slash character, so the split yields at
                // least one part and the last-index read is in range.
                if (!fileName.EndsWith('/') && !string.Equals(fileName, "") && !string.Equals(fileName, "/"))
                {
                    string[] parts = fileName.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    // This is a guess from the name only. "/a/b.txt" has last part "b.txt", which
                    // has a dot, so the file is checked first. "/a/b" and "/a.d/b" have no dot in
                    // the last part, so the directory is checked first. A wrong guess costs one
                    // extra VFS call but still yields the correct pair.
                    looksLikeFile = parts[parts.Length - 1].Contains('.');
                }

                FSharpAsync<bool> check;
                FSharpFunc<bool, FSharpAsync<Tuple<bool, bool>>> binder;
                // Checking the likely kind first lets an existing path skip the second VFS call,
                // since a true first answer replaces the other check with a delayed false.
                if (looksLikeFile)
                {
                    check = ((IFileSystem)this.@this.coreClient.Model.VFS).FileExists(fileName);
                    binder = new CheckDirectoryAfterFile(this.@this, fileName);
                    return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new BindFileDirectoryPair(check, binder));
                }

                check = ((IFileSystem)this.@this.coreClient.Model.VFS).DirectoryExists(fileName);
                binder = new CheckFileAfterDirectory(this.@this, fileName);
                return AsyncPrimitives.MakeAsync<Tuple<bool, bool>>(new BindFileExistsPair(check, binder));
            }
        }

        internal sealed partial class StartExistenceCheck
        {
            public Service.FileQuickieFileSystem @this;
            public string fileName;

            /// <summary>
            /// Delays ResolvePathExistence, so its body, including the expiration change on entry,
            /// runs only once started. StartImmediateAsTask then runs it on the calling thread
            /// until its first asynchronous wait, with no cancellation token. The signature matches
            /// the Func&lt;ICacheEntry, Task&lt;T&gt;&gt; factory shape taken by
            /// IMemoryCache.GetOrCreateAsync.
            /// </summary>
            internal Task<Tuple<bool, bool>> Invoke(ICacheEntry entry)
            {
                FSharpAsync<Tuple<bool, bool>> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Tuple<bool, bool>>(new ResolvePathExistence(this.@this, fileName, entry));
                return FSharpAsync.StartImmediateAsTask<Tuple<bool, bool>>(computation, FSharpOption<CancellationToken>.None);
            }
        }

        /// <summary>
        /// Completes an activation with a stored FSharpOption&lt;Stat&gt;, which may be None.
        /// </summary>
        internal sealed class StatOptionResult : FSharpFunc<AsyncActivation<FSharpOption<Stat>>, AsyncReturn>
        {
            public FSharpOption<Stat> value;

            internal StatOptionResult(FSharpOption<Stat> value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<FSharpOption<Stat>> ctxt)
            {
                return AsyncActivation<FSharpOption<Stat>>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Completes with whatever metadata it was given, null included.
        /// </summary>
        internal sealed class MetadataResult : FSharpFunc<AsyncActivation<FileMetaData>, AsyncReturn>
        {
            public FileMetaData fInfo;

            internal MetadataResult(FileMetaData fInfo)
            {
                this.fInfo = fInfo;
            }

            public override AsyncReturn Invoke(AsyncActivation<FileMetaData> ctxt)
            {
                return AsyncActivation<FileMetaData>.Success(ctxt, fInfo);
            }
        }

        /// <summary>
        /// Identity binder: re-wraps the metadata unchanged, so the bind in FetchMetadata yields
        /// exactly what the VFS returned.
        /// </summary>
        internal sealed class WrapMetadataAsync : FSharpFunc<FileMetaData, FSharpAsync<FileMetaData>>
        {
            internal WrapMetadataAsync()
            {
            }

            public override FSharpAsync<FileMetaData> Invoke(FileMetaData fInfo)
            {
                return AsyncPrimitives.MakeAsync<FileMetaData>(new MetadataResult(fInfo));
            }

            internal static readonly WrapMetadataAsync Identity = new WrapMetadataAsync();
        }

        /// <summary>
        /// Runs the metadata computation and passes its result to the binder through
        /// AsyncPrimitives.Bind.
        /// </summary>
        internal sealed class BindMetadata : FSharpFunc<AsyncActivation<FileMetaData>, AsyncReturn>
        {
            public FSharpAsync<FileMetaData> computation;
            public FSharpFunc<FileMetaData, FSharpAsync<FileMetaData>> binder;

            internal BindMetadata(FSharpAsync<FileMetaData> computation, FSharpFunc<FileMetaData, FSharpAsync<FileMetaData>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<FileMetaData> ctxt)
            {
                return AsyncPrimitives.Bind<FileMetaData, FileMetaData>(ctxt, computation, binder);
            }
        }

        internal sealed partial class FetchMetadata : FSharpFunc<Unit, FSharpAsync<FileMetaData>>
        {
            public Service.FileQuickieFileSystem @this;
            public string fileName;
            public ICacheEntry entry;

            public override FSharpAsync<FileMetaData> Invoke(Unit _)
            {
                // Metadata entries expire after 10 s without reads, shorter than the 15 s used for
                // existence entries; HandleMetadataError can cut an entry's expiration to 1 ms.
                entry.SlidingExpiration = TimeSpan.FromSeconds(10.0);
                FSharpAsync<FileMetaData> metadata = ((IFileSystem)this.@this.coreClient.Model.VFS).GetFileMetadata(fileName);
                FSharpFunc<FileMetaData, FSharpAsync<FileMetaData>> binder = WrapMetadataAsync.Identity;
                return AsyncPrimitives.MakeAsync<FileMetaData>(new BindMetadata(metadata, binder));
            }
        }

        /// <summary>
        /// Completes with a fixed metadata value; HandleMetadataError uses it to yield null.
        /// </summary>
        internal sealed class MetadataValue : FSharpFunc<AsyncActivation<FileMetaData>, AsyncReturn>
        {
            public FileMetaData value;

            internal MetadataValue(FileMetaData value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<FileMetaData> ctxt)
            {
                return AsyncActivation<FileMetaData>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Exception filter for a try-with: it returns Some for every exception, so every exception
        /// it sees goes to HandleMetadataError together with the entry captured here.
        /// </summary>
        internal sealed class MetadataErrorHandler : FSharpFunc<Exception, FSharpOption<FSharpAsync<FileMetaData>>>
        {
            public ICacheEntry entry;

            internal MetadataErrorHandler(ICacheEntry entry)
            {
                this.entry = entry;
            }

            public override FSharpOption<FSharpAsync<FileMetaData>> Invoke(Exception exn)
            {
                return FSharpOption<FSharpAsync<FileMetaData>>.Some(HandleMetadataError(entry, exn));
            }
        }

        internal sealed partial class ComputationTryWith : FSharpFunc<AsyncActivation<FileMetaData>, AsyncReturn>
        {
            /// <summary>
            /// Captured state for a guarded metadata run: this entry is the one whose expiration
            /// the error path shortens.
            /// </summary>
            public ICacheEntry entry;
            /// <summary>
            /// The metadata computation that runs under the guard.
            /// </summary>
            public FSharpAsync<FileMetaData> computation;
        }
    }
}

/*
 * FUSE callbacks are served by blocking the calling thread on an async workflow from
 * FuseBridge.Linux and turning the outcome into an errno. Run catches anything thrown, so no
 * callback lets an exception out into FUSE. Three memory caches hold listings, existence pairs and
 * file metadata, and removeAndParent clears a path and its parent from all of them after a change.
 * Open handles map to contexts in handles, and each context is disposed on release or when the
 * file system is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileQuickie.Updater.FuseBridge;
using FileQuickie.CoreTypes;
using FileQuickie.Streams;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;

namespace Service
{
    /// <summary>
    /// The drive: each FUSE operation runs its FuseBridge.Linux workflow over the core's VFS and answers
    /// with an errno; a workflow that throws answers as Result.toErrno maps an error.
    /// </summary>
    internal sealed class FileQuickieFileSystem : Mono.Fuse.NETStandard.FileSystem
    {
        /// <summary>
        /// Workflows read coreClient.Model.VFS at the time they run, so they use the model that is
        /// current then.
        /// </summary>
        internal readonly ICoreClient<CoreModel, CoreMsg> coreClient;
        /// <summary>Listings, under the path as the kernel gives it (GetCachedEntries).</summary>
        internal readonly IMemoryCache cache = new MemoryCache(new MemoryCacheOptions());
        /// <summary>(isDirectory, isFile) pairs, under the cleaned path.</summary>
        internal readonly IMemoryCache cacheEntryExistsProvider = new MemoryCache(new MemoryCacheOptions());
        /// <summary>File metadata, under the cleaned path.</summary>
        internal readonly IMemoryCache cacheInfoProvider = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Keyed by the kernel's handle number. An entry leaves on release or on Dispose, and its
        /// context is disposed each time.
        /// </summary>
        internal readonly Dictionary<nint, ServiceHelper.Context> handles = new Dictionary<nint, ServiceHelper.Context>();
        internal readonly Random random = new Random();

        internal FileQuickieFileSystem(ICoreClient<CoreModel, CoreMsg> coreClient)
        {
            this.coreClient = coreClient;
        }

        /// <summary>Drops what the caches hold for a path and for its parent folder.</summary>
        internal void removeAndParent(string path)
        {
            // Trailing slashes are trimmed only to find the parent. For example, "/a/b/" gives
            // parent "/a", and "/a" or "a" give "/" because the last slash is at index 0 or
            // missing.
            string trimmed = path.TrimEnd('/');
            string parent = trimmed.LastIndexOf('/') > 0 ? trimmed.Substring(0, trimmed.LastIndexOf('/')) : "/";
            // The path is removed as given, untrimmed, and only one level of parent is cleared.
            foreach (string key in new[] { path, parent })
            {
                cache.Remove(key);
                cacheEntryExistsProvider.Remove(key);
                cacheInfoProvider.Remove(key);
            }
        }

        /// <summary>
        /// The calling FUSE thread waits here until the workflow ends. A thrown exception becomes
        /// an Error result instead of escaping.
        /// </summary>
        private static FSharpResult<T, Exception> Run<T>(FSharpAsync<T> computation)
        {
            try
            {
                return FSharpResult<T, Exception>.NewOk(FSharpAsync.RunSynchronously(computation, null, null));
            }
            catch (Exception e)
            {
                return FSharpResult<T, Exception>.NewError(e);
            }
        }

        /// <summary>
        /// The task starts on the thread pool right away, and the caller then blocks on it through
        /// Run.
        /// </summary>
        private static FSharpResult<T, Exception> Run<T>(Func<Task<T>> start) => Run(FSharpAsync.AwaitTask(Task.Run(start)));

        /// <summary>
        /// Delay defers the workflow's Invoke until RunSynchronously starts it, so errors raised
        /// while the workflow is being built are also caught by Run.
        /// </summary>
        private static FSharpAsync<T> Delay<T>(FSharpFunc<Unit, FSharpAsync<T>> workflow) => ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(workflow);

        /// <summary>
        /// On Ok, the workflow's own errno is returned; on Error, toErrno maps the exception.
        /// </summary>
        private static Errno ErrnoOf(FSharpResult<Errno, Exception> res) => res.IsOk ? res.ResultValue : Result.toErrno(res);

        public override Errno OnGetPathStatus(string path, out Stat stat)
        {
            FSharpResult<FSharpOption<Stat>, Exception> res = Run(Delay(new Linux.PathStatLoader(this, path)));
            // Some stat fills the out value. None or an error leaves the default Stat.
            stat = res.IsOk && res.ResultValue != null ? res.ResultValue.Value : default;
            // A null result value is None, meaning the path is missing, which gives ENOENT. A
            // found stat or an error goes through toErrno.
            return res.IsOk && res.ResultValue == null ? Errno.ENOENT : Result.toErrno(res);
        }

        public override Errno OnReadDirectory(string directory, OpenedPathInfo info, out IEnumerable<DirectoryEntry> paths)
        {
            var results = new List<DirectoryEntry>();
            // paths is assigned before the run, so even on failure the kernel gets the same list,
            // filled or partly filled.
            paths = results;
            return ErrnoOf(Run(Delay(new Linux.ReadDirectoryAsync(this, directory, results))));
        }

        public override Errno OnOpenHandle(string file, OpenedPathInfo info) => ErrnoOf(Run(Delay(new Linux.DelayedOpenAsync(this, file, info))));

        public override Errno OnReadHandle(string file, OpenedPathInfo info, byte[] buf, long offset, out int bytesRead)
        {
            FSharpResult<FSharpOption<int>, Exception> res = Run(() => Linux.readAsync(this, file, info, buf, offset));
            // On success, the count is the value inside the option; on error, nothing was read.
            bytesRead = res.IsOk ? res.ResultValue.Value : 0;
            return Result.toErrno(res);
        }

        public override Errno OnWriteHandle(string file, OpenedPathInfo info, byte[] buf, long offset, out int bytesWritten)
        {
            FSharpResult<bool, Exception> res = Run(() => Linux.writeAsync(this, file, info, buf, offset));
            // The full buffer length is reported, because the write path writes the whole buffer.
            bytesWritten = res.IsOk ? buf.Length : 0;
            return Result.toErrno(res);
        }

        public override Errno OnCreateHandle(string file, OpenedPathInfo info, FilePermissions mode) => ErrnoOf(Run(Delay(new Linux.CreateFileOperation(this, file))));

        public override Errno OnCreateDirectory(string directory, FilePermissions mode) => ErrnoOf(Run(() => Linux.mkdirAsync(this, directory, mode)));

        public override Errno OnRenamePath(string oldpath, string newpath) => ErrnoOf(Run(() => Linux.renameAsync(this, oldpath, newpath)));

        public override Errno OnReleaseHandle(string file, OpenedPathInfo info)
        {
            // A fresh None cell for the release workflow's borrowed stream. The errno is computed
            // before the handle's context is removed.
            Errno errno = ErrnoOf(Run(Delay(new Linux.ReleaseHandleAsync(this, info, new FSharpRef<FSharpOption<IStream>>(null)))));
            // The kernel is done with the handle: its context goes, with every stream it opened.
            if (handles.Remove(info.Handle, out ServiceHelper.Context context))
                context.Dispose();
            // The context is disposed whatever the release workflow returned, and the kernel still
            // gets that workflow's errno.
            return errno;
        }

        public override Errno OnRemoveFile(string file) => Remove(file);

        public override Errno OnRemoveDirectory(string directory) => Remove(directory);

        /// <summary>
        /// Files and directories share one remove workflow, and the path is cleaned before it is
        /// used.
        /// </summary>
        private Errno Remove(string path) => ErrnoOf(Run(Delay(new Linux.RemovePathThunk(this, ServiceHelper.fileNameCleaner(coreClient.Model, path)))));

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The base is disposed first, then every context still open, in case its handle was
            // never released.
            foreach (ServiceHelper.Context context in handles.Values)
                context.Dispose();
            handles.Clear();
        }
    }
}

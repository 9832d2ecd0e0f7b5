// Plain stand-in for Mono.Fuse.NETStandard, the binding through which the kernel's FUSE device calls a
// file system (not served here). Written from its callers (Service.FileQuickieFileSystem), not from the
// real library: only the operations the service overrides. Nothing is mounted; a caller drives the
// drive by calling the On... operations as the kernel would, and Start() only waits until Stop() or
// Dispose().
using System;
using System.Collections.Generic;
using System.Threading;
using Mono.Unix.Native;

namespace Mono.Fuse.NETStandard
{
    /// <summary>What the kernel keeps for one open file; the file system picks the handle.</summary>
    public class OpenedPathInfo
    {
        public nint Handle { get; set; }
    }

    public class DirectoryEntry
    {
        public DirectoryEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class FileSystem : IDisposable
    {
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim(false);

        /// <summary>The folder the drive would be mounted on.</summary>
        public string MountPoint { get; set; }

        /// <summary>Blocks, as the kernel's request loop would, until Stop() or Dispose().</summary>
        public void Start() => stopped.Wait();

        public void Stop() => stopped.Set();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) => stopped.Set();

        // Each operation answers ENOSYS until the file system overrides it, as the kernel sees an
        // operation the file system does not implement.
        public virtual Errno OnGetPathStatus(string path, out Stat stat)
        {
            stat = default;
            return Errno.ENOSYS;
        }

        public virtual Errno OnReadDirectory(string directory, OpenedPathInfo info, out IEnumerable<DirectoryEntry> paths)
        {
            paths = null;
            return Errno.ENOSYS;
        }

        public virtual Errno OnOpenHandle(string file, OpenedPathInfo info) => Errno.ENOSYS;

        public virtual Errno OnReadHandle(string file, OpenedPathInfo info, byte[] buf, long offset, out int bytesRead)
        {
            bytesRead = 0;
            return Errno.ENOSYS;
        }

        public virtual Errno OnWriteHandle(string file, OpenedPathInfo info, byte[] buf, long offset, out int bytesWritten)
        {
            bytesWritten = 0;
            return Errno.ENOSYS;
        }

        public virtual Errno OnCreateHandle(string file, OpenedPathInfo info, FilePermissions mode) => Errno.ENOSYS;

        public virtual Errno OnCreateDirectory(string directory, FilePermissions mode) => Errno.ENOSYS;

        public virtual Errno OnRenamePath(string oldpath, string newpath) => Errno.ENOSYS;

        public virtual Errno OnReleaseHandle(string file, OpenedPathInfo info) => Errno.ENOSYS;

        public virtual Errno OnRemoveFile(string file) => Errno.ENOSYS;

        public virtual Errno OnRemoveDirectory(string directory) => Errno.ENOSYS;
    }
}

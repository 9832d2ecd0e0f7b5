/*
 * Asynchronous FUSE operation helpers that clean each incoming path against the core client's
 * model and then act on the virtual file system. Reads and writes use a stream rented from the
 * handle's context when fi.Handle is registered in handles. Otherwise they open the file directly
 * from the VFS. mkdir, rename and write call removeAndParent on the affected paths only after
 * their VFS call finishes. An awaiter extension lets F# async computations be awaited from C#.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace FileQuickie.Updater.FuseBridge
{
    internal static partial class Linux
    {
        /// <summary>
        /// Starts the computation at once through StartAsTask, with default task options and no
        /// cancellation token, so awaiting an FSharpAsync works like awaiting a Task.
        /// </summary>
        internal static TaskAwaiter<T> GetAwaiter<T>(this FSharpAsync<T> computation)
        {
            return FSharpAsync.StartAsTask(computation, null, null).GetAwaiter();
        }

        public static async Task < FSharpOption < int > > readAsync(FileQuickieFileSystem @this,
            string path,
            OpenedPathInfo fi,
            byte[] buffer,
            long offset)
        {
            var fileName = ServiceHelper.fileNameCleaner(@this.coreClient.Model, path);
            // A registered handle selects the rented-stream branch; an unknown handle falls back
            // to opening the file afresh.
            if (@this.handles.TryGetValue(fi.Handle, out ServiceHelper.Context context))
            {
                var rStream = await context.RentStreamAsync();
                try
                {
                    // A rented stream stands wherever its last user left it: seek to the requested byte.
                    rStream.Position = offset;
                    // Reads at most buffer.Length bytes and returns the actual count in Some,
                    // which can be smaller, for example 0 at end of file.
                    var res = await rStream.ReadAsync(buffer.AsMemory());
                    return FSharpOption<int>.Some(res);
                }
                finally
                {
                    // The finally block runs even if seeking or reading throws.
                    rStream.Dispose();
                }
            }
            else
            {
                // This stream lives only for this call and is disposed when the method returns.
                using var stream = await ((FileQuickie.Dependencies.IFileSystem)@this.coreClient.Model.VFS).OpenFile(fileName);
                stream.Position = offset;
                var res = await stream.ReadAsync(buffer.AsMemory());
                return FSharpOption<int>.Some(res);
            }
        }

        public static async Task<Errno> mkdirAsync(FileQuickieFileSystem @this,
            string directory,
            FilePermissions mode)
        {
            var newDir = ServiceHelper.fileNameCleaner(@this.coreClient.Model, directory);
            await ((FileQuickie.Dependencies.IFileSystem)@this.coreClient.Model.VFS).CreateDirectory(newDir);
            @this.removeAndParent(newDir);
            // Reports success as 0; VFS failures surface as exceptions rather than as an Errno.
            return 0;
        }

        public static async Task<Errno> renameAsync(FileQuickieFileSystem @this,
            string oldPath,
            string newPath)
        {
            var oldPathFileName = ServiceHelper.fileNameCleaner(@this.coreClient.Model, oldPath);
            var newPathFileName = ServiceHelper.fileNameCleaner(@this.coreClient.Model, newPath);
            await ((FileQuickie.Dependencies.IFileSystem)@this.coreClient.Model.VFS).MoveFile(oldPathFileName, newPathFileName);
            // Runs for the old and the new path, and only after MoveFile succeeds.
            @this.removeAndParent(oldPathFileName);
            @this.removeAndParent(newPathFileName);
            return 0;
        }

        public static async Task<bool> writeAsync(FileQuickieFileSystem @this,
            string path,
            OpenedPathInfo fi,
            byte[] buffer,
            long offset)
        {
            var fileName = ServiceHelper.fileNameCleaner(@this.coreClient.Model, path);
            // The ref starts as None, which an F# option represents as null.
            FSharpRef<FSharpOption<FileQuickie.Streams.IStream>> rentedStream =
                    new FSharpRef<FSharpOption<FileQuickie.Streams.IStream>>(null!);
            
            if (@this.handles.TryGetValue(fi.Handle, out ServiceHelper.Context context))
            {
                var rStream = await context.RentStreamAsync();
                rentedStream.Value = FSharpOption<FileQuickie.Streams.IStream>.Some(rStream);
                // Flushes before repositioning, so data already buffered on the shared stream is
                // written first.
                await rentedStream.Value.Value.FlushAsync();
                rStream.Position = offset;
                await rStream.WriteAsync(buffer.AsMemory());
                // Hands the stream back to the context for later callers, then clears the ref.
                await context.ReturnStreamAsync(rentedStream.Value.Value);
                rentedStream.Value = null!;
                @this.removeAndParent(fileName);
            }
            else
            {
                using var fileWriter = await ((FileQuickie.Dependencies.IFileSystem)@this.coreClient.Model.VFS).OpenFile(fileName, false, false, false);
                rentedStream = new FSharpRef<FSharpOption<FileQuickie.Streams.IStream>>(FSharpOption<FileQuickie.Streams.IStream>.Some(fileWriter));
                await rentedStream.Value.Value.FlushAsync();
                // Write at the requested byte, as the handle branch does.
                fileWriter.Position = offset;
                await fileWriter.WriteAsync(buffer.AsMemory());
                await fileWriter.FlushAsync();
                @this.removeAndParent(fileName);
            }
            // Returns true whenever the method completes; any failure propagates as an exception.
            return true;
        }
    }
}

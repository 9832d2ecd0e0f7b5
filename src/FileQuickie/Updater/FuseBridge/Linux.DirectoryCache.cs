/*
 * Caches each directory's listing by path: on a miss it cleans the path, reads every entry from
 * the virtual file system into an array, hands each entry to HandleEntry, then stores and returns
 * that array.
 */
namespace FileQuickie.Updater.FuseBridge;

using FileQuickie.Dependencies;
using Shared;
using System;
using Service;
using FSharp.Control;
using Microsoft.FSharp.Control;
using Microsoft.Extensions.Caching.Memory;
using System.Threading.Tasks;

internal static partial class Linux
{
    internal static Task<Tuple<string, EntryMetadata>[]> GetCachedEntries(this FileQuickieFileSystem fileSystem, string path) =>
        fileSystem.cache.GetOrCreateAsync(path, async entry =>
        {
            // Sliding expiration means repeated reads within ten seconds keep serving the same
            // listing.
            entry.SlidingExpiration = TimeSpan.FromSeconds(10d);

            IFileSystem vfs = fileSystem.coreClient.Model.VFS;
            string cleanedPath = ServiceHelper.fileNameCleaner(fileSystem.coreClient.Model, path);

            // No cancellation token is passed.
            var files = await FSharpAsync.StartImmediateAsTask(
                AsyncSeq.toArrayAsync(vfs.EnumerateEntries(cleanedPath, null, null, null, null, null)),
                null);

            foreach (var (name, metadata) in files)
            {
                HandleEntry(fileSystem, name, metadata);
            }

            return files;
        });
}

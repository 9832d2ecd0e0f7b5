module FileQuickie.FileSystem

open System
open System.IO
open FSharp.Control
open Shared
open FileQuickie.Streams
open FileQuickie.Dependencies

/// Orders and filters a listing as EnumerateEntries' options ask.
let arrange (search: string) orderBy descending foldersFirst (entries: (string * EntryMetadata) seq) =
    let named = entries |> Seq.filter (fun (path, _) -> String.IsNullOrEmpty search || (Config.nameFromPath path).Contains(search, StringComparison.OrdinalIgnoreCase))
    let sorted =
        match orderBy with
        | Some "size" -> named |> Seq.sortBy (fun (_, m) -> m.Size)
        | _ -> named |> Seq.sortBy (fun (path, _) -> Config.nameFromPath path)
    let ordered = if descending then Seq.rev sorted else sorted
    (if foldersFirst then Seq.sortBy (fun (_, m: EntryMetadata) -> not m.IsDirectory) ordered else ordered) |> Seq.toArray

/// The local disk under rootFolder; onChange runs whenever something under it changes.
let FS (rootFolder: string, onChange: unit -> unit) : IFileSystem =
    let full (path: string) = Path.Combine(rootFolder, path.TrimStart('/'))
    let watcher = new FileSystemWatcher(rootFolder, IncludeSubdirectories = true)
    let changed = FileSystemEventHandler(fun _ _ -> onChange ())
    watcher.Changed.AddHandler changed
    watcher.Created.AddHandler changed
    watcher.Deleted.AddHandler changed
    watcher.Renamed.AddHandler(RenamedEventHandler(fun _ _ -> onChange ()))
    watcher.EnableRaisingEvents <- true
    { new IFileSystem with
        member _.FileExists path = async { return File.Exists(full path) }
        member _.DirectoryExists path = async { return Directory.Exists(full path) }
        member _.GetFileMetadata path = async { return { Size = FileInfo(full path).Length } }
        member _.EnumerateEntries(path, ?pageSize, ?search, ?orderBy, ?descending, ?foldersFirst) =
            asyncSeq {
                let entries =
                    DirectoryInfo(full path).EnumerateFileSystemInfos()
                    |> Seq.map (fun info ->
                        let isDirectory = info :? DirectoryInfo
                        (path.TrimEnd('/') + "/" + info.Name),
                        { IsDirectory = isDirectory; Size = (if isDirectory then 0L else (info :?> FileInfo).Length) })
                for entry in arrange (defaultArg search "") orderBy (defaultArg descending false) (defaultArg foldersFirst false) entries do
                    yield entry
            }
        member _.OpenFile(path, create, truncate, append) =
            async {
                let mode =
                    if append then FileMode.Append
                    elif truncate then (if create then FileMode.Create else FileMode.Truncate)
                    elif create then FileMode.OpenOrCreate
                    else FileMode.Open
                let access = if append then FileAccess.Write else FileAccess.ReadWrite
                return new StreamWrapper(new FileStream(full path, mode, access, FileShare.ReadWrite ||| FileShare.Delete)) :> IStream
            }
        member _.CreateFile path = async { File.Create(full path).Dispose() }
        member _.CreateDirectory path = async { Directory.CreateDirectory(full path) |> ignore }
        member _.MoveFile(from, ``to``) =
            async {
                if Directory.Exists(full from) then Directory.Move(full from, full ``to``)
                else File.Move(full from, full ``to``)
            }
        member _.Delete path =
            async {
                if Directory.Exists(full path) then Directory.Delete(full path, true)
                elif File.Exists(full path) then File.Delete(full path)
                else raise (FileNotFoundException("Nothing to delete", path))
            }
      interface IDisposable with
        member _.Dispose() = watcher.Dispose() }

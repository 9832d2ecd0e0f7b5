namespace FileQuickie.Dependencies

open System.Runtime.InteropServices
open FSharp.Control
open Shared
open FileQuickie.Streams

/// A file system over `/`-rooted paths. Listings give each entry's full path.
type IFileSystem =
    abstract FileExists: path: string -> Async<bool>
    abstract DirectoryExists: path: string -> Async<bool>
    abstract GetFileMetadata: path: string -> Async<FileMetaData>
    /// pageSize is how many entries a remote listing fetches at a time; search keeps the names
    /// that contain it, orderBy is "name" or "size".
    abstract EnumerateEntries:
        path: string * ?pageSize: int * ?search: string * ?orderBy: string * ?descending: bool * ?foldersFirst: bool ->
            AsyncSeq<string * EntryMetadata>
    abstract OpenFile:
        path: string *
        [<Optional; DefaultParameterValue(false)>] create: bool *
        [<Optional; DefaultParameterValue(false)>] truncate: bool *
        [<Optional; DefaultParameterValue(false)>] append: bool ->
            Async<IStream>
    abstract CreateFile: path: string -> Async<unit>
    abstract CreateDirectory: path: string -> Async<unit>
    abstract MoveFile: from: string * ``to``: string -> Async<unit>
    abstract Delete: path: string -> Async<unit>

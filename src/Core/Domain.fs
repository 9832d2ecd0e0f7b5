namespace FileQuickie.Domain

open System
open FileQuickie.Dependencies

type Path = string
type Provider = string
type Owner = string
type Latest = bool

/// The virtual file system: every path is normalized before the root file system sees it.
type VFS(root: IFileSystem) =
    member _.GetMountNormalizedPath(path: Path) : Path = "/" + path.Trim('/')

    interface IFileSystem with
        member this.FileExists path = root.FileExists(this.GetMountNormalizedPath path)
        member this.DirectoryExists path = root.DirectoryExists(this.GetMountNormalizedPath path)
        member this.GetFileMetadata path = root.GetFileMetadata(this.GetMountNormalizedPath path)
        member this.EnumerateEntries(path, ?pageSize, ?search, ?orderBy, ?descending, ?foldersFirst) =
            root.EnumerateEntries(this.GetMountNormalizedPath path, ?pageSize = pageSize, ?search = search, ?orderBy = orderBy, ?descending = descending, ?foldersFirst = foldersFirst)
        member this.OpenFile(path, create, truncate, append) = root.OpenFile(this.GetMountNormalizedPath path, create, truncate, append)
        member this.CreateFile path = root.CreateFile(this.GetMountNormalizedPath path)
        member this.CreateDirectory path = root.CreateDirectory(this.GetMountNormalizedPath path)
        member this.MoveFile(from, ``to``) = root.MoveFile(this.GetMountNormalizedPath from, this.GetMountNormalizedPath ``to``)
        member this.Delete path = root.Delete(this.GetMountNormalizedPath path)

    interface IDisposable with
        member _.Dispose() =
            match root with
            | :? IDisposable as disposable -> disposable.Dispose()
            | _ -> ()

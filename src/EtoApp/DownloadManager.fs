/// Copies files from the service's VFS into the download folder, one stream read at a time, and
/// keeps each download's state.
namespace Services.DownloadManager

open System.IO
open FileQuickie
open FileQuickie.Dependencies
open FileQuickie.CoreTypes

module Types =
    type DownloadDependencies = { CoreClient: ICoreClient<CoreModel, CoreMsg> }

    type DownloadState =
        | Downloading
        | Done of file: string
        | Failed of error: string

    /// Each download by its VFS path, in the order they were asked for.
    type Model = { Downloads: (string * DownloadState) list }

    type Msg =
        | Download of path: string
        | DownloadDone of path: string * file: string
        | DownloadFailed of path: string * error: string

module State =
    open Types

    /// Copies the VFS file at path into the download folder; gives the file written.
    let copy (coreClient: ICoreClient<CoreModel, CoreMsg>) (path: string) =
        async {
            let vfs = coreClient.Model.VFS :> IFileSystem
            // The service answers no call that fails, so a missing file is asked about first.
            let! exists = vfs.FileExists path
            if not exists then failwithf "%s is not in FileQuickie" path
            let folder = coreClient.Model.Dependencies.DownloadFolder ()
            Directory.CreateDirectory folder |> ignore
            use! source = vfs.OpenFile path
            let file = Path.Combine(folder, Config.nameFromPath path)
            try
                use target = File.Create file
                let buffer = Array.zeroCreate<byte> Config.chunkSize
                let mutable read = -1
                while read <> 0 do
                    let! count = source.ReadAsync(System.Memory buffer)
                    read <- count
                    do! target.WriteAsync(buffer, 0, count) |> Async.AwaitTask
                return file
            with e ->
                File.Delete file
                return raise e
        }

    let init (deps: DownloadDependencies) : Model * ((Msg -> unit) -> unit) list = { Downloads = [] }, []

    let private setState path state model =
        let others = model.Downloads |> List.filter (fun (other, _) -> other <> path)
        if others.Length = model.Downloads.Length then { Downloads = model.Downloads @ [ path, state ] }
        else { Downloads = model.Downloads |> List.map (fun (other, old) -> other, (if other = path then state else old)) }

    let update (deps: DownloadDependencies) (msg: Msg) (model: Model) =
        match msg with
        | Download path ->
            let start dispatch =
                async {
                    try
                        let! file = copy deps.CoreClient path
                        dispatch (DownloadDone(path, file))
                    with e -> dispatch (DownloadFailed(path, e.Message))
                }
                |> Async.Start
            setState path Downloading model, [ start ]
        | DownloadDone (path, file) -> setState path (Done file) model, []
        | DownloadFailed (path, error) -> setState path (Failed error) model, []

module FileQuickie.CoreState

open System
open System.IO
open System.Net.Http
open System.Text.Json
open FSharp.Control
open Shared
open FileQuickie.Domain
open FileQuickie.Dependencies
open FileQuickie.CoreTypes

/// Writes each core event to standard error.
let logEvent : EventType -> unit = eprintfn "Event: %A"

/// The peer API that this device answers, over its own VFS.
let private peerApi (deviceName: string) (vfs: IFileSystem) : PeerApi =
    { Ping = fun () -> async.Return()
      ListEntries =
        fun (page, pageSize, path, search, orderBy, descending, foldersFirst) ->
            vfs.EnumerateEntries(path, pageSize, search, orderBy, descending, foldersFirst)
            |> AsyncSeq.skip (page * pageSize)
            |> AsyncSeq.take pageSize
            |> AsyncSeq.toArrayAsync
      GetEntryInfo =
        fun path ->
            async {
                let! isDirectory = vfs.DirectoryExists path
                let! isFile = vfs.FileExists path
                if isDirectory then return Some { IsDirectory = true; Size = 0L }
                elif isFile then
                    let! meta = vfs.GetFileMetadata path
                    return Some { IsDirectory = false; Size = meta.Size }
                else return None
            }
      PathOperations =
        fun operation ->
            async {
                try
                    match operation with
                    | CreateFolder path -> do! vfs.CreateDirectory path
                    | CreateFile path -> do! vfs.CreateFile path
                    | Move (from, ``to``) -> do! vfs.MoveFile(from, ``to``)
                    | Delete path -> do! vfs.Delete path
                    return true
                with e ->
                    logEvent (Error(e.Message, e.StackTrace))
                    return false
            }
      SharePath = fun path -> async.Return(path, Guid.NewGuid(), [ { Name = deviceName } ]) }

let init (deps: Dependencies) : CoreModel * ((CoreMsg -> unit) -> unit) list =
    let root = Path.Combine(Config.homeFolder (), "FileQuickie")
    Directory.CreateDirectory root |> ignore
    let vfs = new VFS((deps.FileSystemFactory root).Value)
    let deviceName = deps.DeviceName ()
    { Dependencies = deps
      VFS = vfs
      Peers = Map [ deviceName, { Name = deviceName; Api = peerApi deviceName vfs } ]
      Account = None },
    []

/// Posts the email and password to the app server; its answer is the token.
let private login (storage: StringStorage) (credentials: LoginModel) onFailed (onSucceeded: string -> unit) dispatch =
    async {
        try
            use client = new HttpClient()
            use body = new StringContent(JsonSerializer.Serialize credentials, Text.Encoding.UTF8, "application/json")
            let! response = client.PostAsync(Config.appUrl().TrimEnd('/') + "/login", body) |> Async.AwaitTask
            let! token = response.Content.ReadAsStringAsync() |> Async.AwaitTask
            if response.IsSuccessStatusCode && not (String.IsNullOrEmpty credentials.Email) then
                storage.Set "Token" token
                dispatch (LoggedIn credentials.Email)
                onSucceeded token
            else onFailed ()
        with e ->
            logEvent (Error(e.Message, e.StackTrace))
            onFailed ()
    }
    |> Async.Start

let update (msg: CoreMsg) (model: CoreModel) =
    match msg with
    | LoginAttempt (credentials, onFailed, onSucceeded) ->
        model, [ login model.Dependencies.Storage credentials onFailed onSucceeded ]
    | LoggedIn email -> { model with Account = Some email }, []

let dispose (model: CoreModel) = (model.VFS :> IDisposable).Dispose()

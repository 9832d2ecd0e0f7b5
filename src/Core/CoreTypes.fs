namespace FileQuickie.CoreTypes

open System
open System.Collections.Generic
open System.IO
open System.Text.Json
open Shared
open FileQuickie
open FileQuickie.Domain
open FileQuickie.Dependencies

type StringStorage =
    { Get: string -> string
      Set: string -> string -> unit
      Clear: unit -> unit }

type Notification = { Title: string; Message: string }

type Dependencies =
    { DeviceName: unit -> string
      Storage: StringStorage
      FileSystemFactory: string -> IFileSystem option
      DownloadFolder: unit -> string
      Notify: Notification -> unit }

/// The VFS's own write operations, as a peer asks for them.
type PeerPathOperations =
    | CreateFolder of path: string
    | CreateFile of path: string
    | Move of from: string * ``to``: string
    | Delete of path: string

type PeerApi =
    { Ping: unit -> Async<unit>
      /// page, pageSize, path, search, orderBy, descending, foldersFirst
      ListEntries: int * int * string * string * string * bool * bool -> Async<(string * EntryMetadata)[]>
      GetEntryInfo: string -> Async<EntryMetadata option>
      PathOperations: PeerPathOperations -> Async<bool>
      SharePath: string -> Async<string * Guid * ShareMember list> }

type Peer = { Name: string; Api: PeerApi }

type LoginModel = { Email: string; Password: string }

type CoreModel =
    { Dependencies: Dependencies
      VFS: VFS
      Peers: Map<string, Peer>
      Account: string option }

type CoreMsg =
    | LoginAttempt of LoginModel * onFailed: (unit -> unit) * onSucceeded: (string -> unit)
    | LoggedIn of email: string

type ICoreClient<'model, 'msg> =
    inherit IDisposable
    abstract Model: 'model
    abstract Dispatch: 'msg -> unit
    abstract Events: IObservable<'model * 'model * 'msg>

module Storage =
    let private gate = obj ()

    /// A storage kept as one JSON object in a file; every call reads the file afresh.
    let fileStorage (file: string) : StringStorage =
        let read () =
            if File.Exists file then JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText file)
            else Dictionary()
        let write (values: Dictionary<string, string>) =
            Directory.CreateDirectory(Path.GetDirectoryName file) |> ignore
            File.WriteAllText(file, JsonSerializer.Serialize values)
        { Get = fun key -> lock gate (fun () -> match (read ()).TryGetValue key with | true, value -> value | _ -> null)
          Set = fun key value -> lock gate (fun () -> let values = read () in values[key] <- value; write values)
          Clear = fun () -> lock gate (fun () -> write (Dictionary())) }

    let userStorage () = fileStorage (Path.Combine(Config.configFolder (), "FileQuickie", "storage.json"))

module IPCTypes =
    type IPCCoreModel =
        { DeviceName: string
          Peers: string list
          Account: string option }

    let coreModelToIPC (model: CoreModel) =
        { DeviceName = model.Dependencies.DeviceName ()
          Peers = model.Peers |> Map.toList |> List.map fst
          Account = model.Account }

    type IPCServerMessage =
        | Events of IPCCoreModel * CoreMsg
        | FuncSuccess of Guid * string
        | FuncSuccessStream of Guid * Guid

    type IPCClientMessage =
        | Func of callBackId: Guid * propertyName: string * funcName: string * args: string
        | Disconnect

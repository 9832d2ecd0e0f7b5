/// The window's side of the IPC: an ICoreClient whose model, VFS, peers and storage live in the service.
module EtoApp.CoreClientProxy

open System
open System.Collections.Concurrent
open System.Text
open System.Threading
open System.Threading.Tasks
open Cloudtoid.Interprocess
open FSharp.Control
open Thoth.Json.Net
open Shared
open FileQuickie
open FileQuickie.Domain
open FileQuickie.Streams
open FileQuickie.Dependencies
open FileQuickie.CoreTypes
open FileQuickie.CoreTypes.IPCTypes

let private encode<'T> (value: 'T) = Encode.Auto.toString<'T> (0, value, extra = Config.extra)

let private decode<'T> (json: string) =
    match Decode.Auto.fromString<'T> (json, extra = Config.extra) with
    | Ok value -> value
    | Result.Error error -> failwith error

let private queueName (prefix: string) (id: Guid) = prefix + "-" + id.ToString().Split('-').[0]

/// One stream of the service, through its relay queues; it reads and writes forward only.
type private RelayStream(factory: QueueFactory, streamId: Guid) =
    let requests = factory.CreatePublisher(QueueOptions(queueName "tmcs" streamId, 6400L * int64 Config.chunkSize))
    let replies = factory.CreateSubscriber(QueueOptions(queueName "tmss" streamId, 6400L * int64 Config.chunkSize))
    let mutable position = 0L

    let request (code: byte) (payload: byte[]) =
        requests.TryEnqueue(ReadOnlySpan(Array.append [| code |] payload)) |> ignore
        if replies.Dequeue(CancellationToken.None).Span[0] <> 0uy then
            raise (IO.IOException "The service could not do the stream operation")

    interface IStream with
        member _.Position
            with get () = position
            and set value = if value <> position then raise (NotSupportedException "The relay stream only moves forward")
        member _.ReadAsync buffer =
            async {
                request 0uy (BitConverter.GetBytes buffer.Length)
                let count = BitConverter.ToInt32(replies.Dequeue(CancellationToken.None).Span)
                replies.Dequeue(CancellationToken.None).Slice(0, count).CopyTo buffer
                position <- position + int64 count
                return count
            }
        member _.WriteAsync buffer =
            async {
                request 1uy (buffer.ToArray())
                position <- position + int64 buffer.Length
            }
        member _.SetLengthAsync length = async { request 2uy (BitConverter.GetBytes length) }
        member _.FlushAsync() = async { request 3uy [||] }
        member _.Dispose() =
            requests.TryEnqueue(ReadOnlySpan [| 4uy |]) |> ignore
            requests.Dispose()
            replies.Dispose()

let create (getDownloadFolder: unit -> string) : ICoreClient<CoreModel, CoreMsg> =
    let factory = QueueFactory()
    let clientId = Guid.NewGuid()
    let toService = factory.CreatePublisher(QueueOptions(queueName "tmc" clientId, 1048576L))
    let fromService = factory.CreateSubscriber(QueueOptions(queueName "tms" clientId, 1048576L))
    let pending = ConcurrentDictionary<Guid, TaskCompletionSource<IPCServerMessage>>()
    let events = Event<CoreModel * CoreModel * CoreMsg>()
    let stop = new CancellationTokenSource()

    let send (message: IPCClientMessage) = toService.TryEnqueue(ReadOnlySpan<byte>(Encoding.UTF8.GetBytes(encode<IPCClientMessage> message))) |> ignore

    /// Calls one function of the service and waits for its answer.
    let callWith callBackId property funcName (args: string) =
        async {
            let answer = TaskCompletionSource<IPCServerMessage>(TaskCreationOptions.RunContinuationsAsynchronously)
            pending[callBackId] <- answer
            send (Func(callBackId, property, funcName, args))
            return! Async.AwaitTask answer.Task
        }

    /// Calls under the given id (a listing keeps one id for all its pages) and decodes the answer.
    let callAt callBackId property funcName (args: string) : Async<'T> =
        async {
            match! callWith callBackId property funcName args with
            | FuncSuccess (_, json) -> return decode<'T> json
            | other -> return failwithf "Unexpected answer %A" other
        }

    let call property funcName args : Async<'T> = callAt (Guid.NewGuid()) property funcName (encode args)

    let run computation = Async.RunSynchronously computation

    let remoteFileSystem =
        { new IFileSystem with
            member _.FileExists path = (call "VFS" "FileExists" path : Async<bool>)
            member _.DirectoryExists path = (call "VFS" "DirectoryExists" path : Async<bool>)
            member _.GetFileMetadata path = (call "VFS" "GetFileMetadata" path : Async<FileMetaData>)
            member _.EnumerateEntries(path, ?pageSize, ?search, ?orderBy, ?descending, ?foldersFirst) =
                let callBackId = Guid.NewGuid()
                let args = encode (path, pageSize, search, orderBy, descending, foldersFirst)
                asyncSeq {
                    let mutable more = true
                    while more do
                        let! (page: (string * EntryMetadata)[]) = callAt callBackId "VFS" "EnumerateEntries" args
                        more <- page.Length > 0
                        for entry in page do
                            yield entry
                }
            member _.OpenFile(path, create, truncate, append) =
                async {
                    match! callWith (Guid.NewGuid()) "VFS" "OpenFile" (encode (path, create, truncate, append)) with
                    | FuncSuccessStream (_, streamId) -> return new RelayStream(factory, streamId) :> IStream
                    | other -> return failwithf "Unexpected answer %A" other
                }
            member _.CreateFile path = (call "VFS" "CreateFile" path : Async<unit>)
            member _.CreateDirectory path = (call "VFS" "CreateDirectory" path : Async<unit>)
            member _.MoveFile(from, ``to``) = (call "VFS" "MoveFile" (from, ``to``) : Async<unit>)
            member _.Delete path = (call "VFS" "Delete" path : Async<unit>) }

    let storage =
        { Get = fun key -> run (call "Storage" "Get" key : Async<string option>) |> Option.toObj
          Set = fun key value -> run ((call "Storage" "Set" (key, value) : Async<unit>))
          Clear = fun () -> run ((call "Storage" "Clear" () : Async<unit>)) }

    let peer name =
        let property = "Peer:" + name
        { Name = name
          Api =
            { Ping = fun () -> call property "Ping" ()
              ListEntries = fun args -> call property "ListEntries" args
              GetEntryInfo = fun path -> call property "GetEntryInfo" path
              PathOperations = fun operation -> call property "PathOperations" operation
              SharePath = fun path -> call property "SharePath" path } }

    let vfs = new VFS(remoteFileSystem)

    let toModel (ipc: IPCCoreModel) =
        { Dependencies =
            { DeviceName = fun () -> ipc.DeviceName
              Storage = storage
              FileSystemFactory = fun _ -> Some(vfs :> IFileSystem)
              DownloadFolder = getDownloadFolder
              Notify = fun notification -> printfn "%s: %s" notification.Title notification.Message }
          VFS = vfs
          Peers = ipc.Peers |> List.map (fun name -> name, peer name) |> Map
          Account = ipc.Account }

    let mutable model = Unchecked.defaultof<CoreModel>

    let listen () =
        try
            while true do
                match decode<IPCServerMessage> (Encoding.UTF8.GetString(fromService.Dequeue(stop.Token).Span)) with
                | Events (ipc, msg) ->
                    let old = model
                    model <- toModel ipc
                    events.Trigger((old, model, msg))
                | FuncSuccess (id, _) | FuncSuccessStream (id, _) as answer ->
                    match pending.TryRemove id with
                    | true, waiting -> waiting.SetResult answer
                    | _ -> ()
        with :? OperationCanceledException -> ()

    Thread(listen, IsBackground = true).Start()
    factory.CreatePublisher(QueueOptions("tmsl", 1048576L)).TryEnqueue(ReadOnlySpan(clientId.ToByteArray())) |> ignore
    model <- toModel (run ((call "Core" "Model" () : Async<IPCCoreModel>)))

    { new ICoreClient<CoreModel, CoreMsg> with
        member _.Model = model
        member _.Dispatch msg =
            match msg with
            | LoginAttempt (credentials, onFailed, onSucceeded) ->
                async {
                    match! (call "Core" "LoginAttempt" credentials : Async<string option>) with
                    | Some token -> onSucceeded token
                    | None -> onFailed ()
                }
                |> Async.Start
            | other -> invalidArg "msg" (sprintf "%A is the service's own message" other)
        member _.Events = events.Publish :> IObservable<_>
        member _.Dispose() =
            send Disconnect
            stop.Cancel()
            toService.Dispose() }

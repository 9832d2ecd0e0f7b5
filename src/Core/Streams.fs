namespace FileQuickie.Streams

open System
open System.IO

type IStream =
    inherit IDisposable
    abstract Position: int64 with get, set
    abstract ReadAsync: buffer: Memory<byte> -> Async<int>
    abstract WriteAsync: buffer: ReadOnlyMemory<byte> -> Async<unit>
    abstract FlushAsync: unit -> Async<unit>
    abstract SetLengthAsync: length: int64 -> Async<unit>

/// An IStream over a .NET stream, such as a file on disk.
type StreamWrapper(stream: Stream) =
    interface IStream with
        member _.Position
            with get () = stream.Position
            and set value = stream.Position <- value
        member _.ReadAsync buffer = stream.ReadAsync(buffer).AsTask() |> Async.AwaitTask
        member _.WriteAsync buffer = stream.WriteAsync(buffer).AsTask() |> Async.AwaitTask
        member _.FlushAsync() = stream.FlushAsync() |> Async.AwaitTask
        member _.SetLengthAsync length = async { stream.SetLength length }
        member _.Dispose() = stream.Dispose()

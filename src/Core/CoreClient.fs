module FileQuickie.CoreClient

open System
open FileQuickie.CoreTypes

/// The Elm-style loop: each message runs update, raises Events (old, new, msg), then runs the
/// commands with dispatch.
let createCoreClient<'deps, 'model, 'msg>
    (deps: 'deps)
    (init: 'deps -> 'model * ((('msg -> unit) -> unit) list))
    (update: 'msg -> 'model -> 'model * ((('msg -> unit) -> unit) list))
    (dispose: 'model -> unit)
    : ICoreClient<'model, 'msg> =
    let events = Event<'model * 'model * 'msg>()
    let gate = obj ()
    let first, commands = init deps
    let mutable model = first

    let rec dispatch msg =
        let old, next, commands =
            lock gate (fun () ->
                let old = model
                let next, commands = update msg old
                model <- next
                old, next, commands)
        events.Trigger((old, next, msg))
        for command in commands do
            command dispatch

    for command in commands do
        command dispatch

    { new ICoreClient<'model, 'msg> with
        member _.Model = model
        member _.Dispatch msg = dispatch msg
        member _.Events = events.Publish :> IObservable<_>
        member _.Dispose() = dispose model }

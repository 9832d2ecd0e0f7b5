module FileQuickie.Config

open System
open System.IO
open Thoth.Json.Net

/// The messages carry callbacks that stay on their side: they travel as null.
let extra =
    Extra.empty
    |> Extra.withInt64
    |> Extra.withCustom (fun (_: unit -> unit) -> Encode.nil) (Decode.succeed ignore)
    |> Extra.withCustom (fun (_: string -> unit) -> Encode.nil) (Decode.succeed ignore)

let chunkSize = 65536

let nameFromPath (path: string) = path.TrimEnd('/').Split('/') |> Array.last

let private setting name fallback =
    match Environment.GetEnvironmentVariable name with
    | null | "" -> fallback
    | value -> value

let appUrl () = setting "FILEQUICKIE_APP_URL" "https://app.connectivity.example"

let downloadsUrl () = setting "FILEQUICKIE_DOWNLOADS_URL" "https://downloads.fileportal.example"

let homeFolder () = setting "HOME" (Environment.GetFolderPath Environment.SpecialFolder.UserProfile)

let configFolder () = setting "XDG_CONFIG_HOME" (Path.Combine(homeFolder (), ".config"))

/// The window's model and messages.
module Types

open Shared
open FileQuickie.CoreTypes
open UIDependencies

type Model =
    { CoreClient: ICoreClient<CoreModel, CoreMsg>
      DownloadManager: ICoreClient<Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg>
      UI: UIDependencies
      /// The VFS root's entries, by path.
      Entries: (string * EntryMetadata) list
      Selected: string option
      Downloads: Services.DownloadManager.Types.Model
      Error: string option }

type Msg =
    | Refresh
    | EntriesLoaded of (string * EntryMetadata) list
    | EntriesFailed of error: string
    | Select of index: int
    | Download
    | DownloadsChanged of Services.DownloadManager.Types.Model

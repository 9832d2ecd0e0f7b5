/// What the window asks of the desktop; Program.cs swaps GetIcon for the theme-aware lookup.
namespace UIDependencies

open Eto.Drawing

type UIDependencies =
    { PickFolderAsync: unit -> Async<string option>
      PickFilesAsync: unit -> Async<string list>
      ShareAsync: string -> Async<unit>
      CopyAsync: string -> Async<unit>
      Toast: string -> unit
      ConfirmAsync: string -> Async<bool>
      Message: string -> unit
      PromptAsync: string -> Async<string option>
      SelectionAsync: string -> string list -> Async<string option>
      DownloadLatestVersion: unit -> unit
      Url: string
      /// hex colour -> icon -> the icon's image, tinted with the colour
      GetIcon: string -> Shared.Icon -> Image
      OpenUrlInBrowser: string -> unit
      InitialWindowSize: Size }

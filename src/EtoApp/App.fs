/// The window: its program for Fabulous.Eto, the desktop calls it uses, and the choice between
/// running the service and opening the window.
module EtoApp.App

open System
open Eto.Drawing
open Eto.Forms
open FSharp.Control
open Fabulous.Eto
open FileQuickie
open FileQuickie.Dependencies
open FileQuickie.CoreTypes
open UIDependencies
open Types

/// "--service" runs the background service; anything else opens the window.
let runApp (args: string[]) (runService: string[] -> int) (runUi: unit -> int) =
    if Array.contains "--service" args then runService args else runUi ()

let createCoreClientProxy getDownloadFolder = CoreClientProxy.create getDownloadFolder

/// Runs a dialog on the UI thread and gives its answer.
let private onUiThread (show: unit -> 'T) = async { return Application.Instance.Invoke(Func<'T> show) }

let private dialog (title: string) (input: Control) (answer: unit -> 'T) : 'T option =
    use dialog = new Dialog<'T option>(Title = title)
    let ok = new Button(Text = "OK")
    let cancel = new Button(Text = "Cancel")
    ok.Click.Add(fun _ -> dialog.Close(Some(answer ())))
    cancel.Click.Add(fun _ -> dialog.Close None)
    dialog.DefaultButton <- ok
    dialog.AbortButton <- cancel
    dialog.Content <- new StackLayout(StackLayoutItem(input, true), StackLayoutItem(new StackLayout(StackLayoutItem ok, StackLayoutItem cancel, Orientation = Orientation.Horizontal)))
    dialog.ShowModal()

/// The fallback icon provider: without icon art, a blank placeholder tinted with the colour.
let private placeholderIcon (hexColor: string) (_: Shared.Icon) : Image =
    let bitmap = new Bitmap(24, 24, PixelFormat.Format32bppRgba)
    let color = Color.Parse hexColor
    using (bitmap.Lock()) (fun data ->
        for y in 0 .. bitmap.Height - 1 do
            for x in 0 .. bitmap.Width - 1 do
                data.SetPixel(x, y, color))
    bitmap

let uiDependencies: UIDependencies =
    { PickFolderAsync =
        fun () ->
            onUiThread (fun () ->
                use picker = new SelectFolderDialog()
                if picker.ShowDialog(null) = DialogResult.Ok then Some picker.Directory else None)
      PickFilesAsync =
        fun () ->
            onUiThread (fun () ->
                use picker = new OpenFileDialog(MultiSelect = true)
                if picker.ShowDialog(null) = DialogResult.Ok then List.ofSeq picker.Filenames else [])
      ShareAsync = fun link -> onUiThread (fun () -> MessageBox.Show(link, "Share") |> ignore)
      CopyAsync = fun text -> onUiThread (fun () -> Clipboard.Instance.Text <- text)
      Toast = fun text -> (new Eto.Forms.Notification(Title = "FileQuickie", Message = text)).Show()
      ConfirmAsync = fun question -> onUiThread (fun () -> MessageBox.Show(question, MessageBoxButtons.YesNo) = DialogResult.Yes)
      Message = fun text -> MessageBox.Show text |> ignore
      PromptAsync =
        fun question ->
            onUiThread (fun () ->
                let text = new TextBox(PlaceholderText = question)
                dialog question text (fun () -> text.Text))
      SelectionAsync =
        fun question choices ->
            onUiThread (fun () ->
                let list = new Eto.Forms.ListBox(DataStore = List.map box choices)
                dialog question list (fun () -> list.SelectedValue :?> string))
      DownloadLatestVersion = fun () -> Application.Instance.Open(Config.downloadsUrl ())
      Url = Config.appUrl ()
      GetIcon = placeholderIcon
      OpenUrlInBrowser = fun url -> Application.Instance.Open url
      InitialWindowSize = Size(800, 600) }

/// Lists the VFS root through the core client.
let private loadEntries (coreClient: ICoreClient<CoreModel, CoreMsg>) dispatch =
    async {
        try
            let! entries = (coreClient.Model.VFS :> IFileSystem).EnumerateEntries("/") |> AsyncSeq.toListAsync
            dispatch (EntriesLoaded entries)
        with e -> dispatch (EntriesFailed e.Message)
    }
    |> Async.Start

let private init (coreClient, downloadManager: ICoreClient<_, _>, ui) =
    { CoreClient = coreClient
      DownloadManager = downloadManager
      UI = ui
      Entries = []
      Selected = None
      Downloads = downloadManager.Model
      Error = None },
    [ loadEntries coreClient
      fun dispatch -> downloadManager.Events.Add(fun (_, downloads, _) -> dispatch (DownloadsChanged downloads)) ]

let private update msg (model: Model) =
    match msg with
    | Refresh -> model, [ loadEntries model.CoreClient ]
    | EntriesLoaded entries -> { model with Entries = entries; Error = None }, []
    | EntriesFailed error -> { model with Error = Some error }, []
    | Select index -> { model with Selected = List.tryItem index model.Entries |> Option.map fst }, []
    | Download ->
        match model.Selected with
        | Some path -> model, [ fun _ -> model.DownloadManager.Dispatch(Services.DownloadManager.Types.Download path) ]
        | None -> model, []
    | DownloadsChanged downloads -> { model with Downloads = downloads }, []

let private status (model: Model) =
    let downloads =
        model.Downloads.Downloads
        |> List.map (fun (path, state) ->
            match state with
            | Services.DownloadManager.Types.Downloading -> sprintf "%s: downloading" (Config.nameFromPath path)
            | Services.DownloadManager.Types.Done file -> sprintf "%s: done (%s)" (Config.nameFromPath path) file
            | Services.DownloadManager.Types.Failed error -> sprintf "%s: failed (%s)" (Config.nameFromPath path) error)
    String.Join("\n", Option.toList model.Error @ downloads)

let private view (model: Model) dispatch =
    let icon = model.UI.GetIcon Helper.iconColor
    let selected = model.Entries |> List.tryFindIndex (fun (path, _) -> Some path = model.Selected)
    MainForm(
        "FileQuickie",
        model.UI.InitialWindowSize,
        [ ToolButton("Refresh", icon Shared.Icon.Refresh, box Shared.Icon.Refresh, fun () -> dispatch Refresh)
          ToolButton("Download", icon Shared.Icon.Download, box Shared.Icon.Download, fun () -> dispatch Download) ],
        Stack
            [ ListBox(model.Entries |> List.map (fst >> Config.nameFromPath), defaultArg selected -1, fun index -> dispatch (Select index))
              Label(status model) ]
    )

let program: Program<ICoreClient<CoreModel, CoreMsg> * ICoreClient<Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg> * UIDependencies, Model, Msg, IApplication> =
    { Init = init; Update = update; View = view }

/// Small replacement for Fabulous.Eto (not served here): a program (init, update, view) whose view
/// is a tree of elements applied to Eto controls, and startApplicationWithArgs, which builds the
/// Eto application whose main form shows the view. Each dispatched message runs update on the UI
/// thread, then the view is applied again, changing only what differs.
namespace Fabulous.Eto

open System
open Eto.Drawing
open Eto.Forms

/// Marks a view whose root is the application's main form.
type IApplication = interface end

/// What a view shows; the callbacks dispatch messages.
type ViewElement =
    | MainForm of title: string * size: Size * toolBar: ViewElement list * content: ViewElement
    | ToolButton of text: string * image: Image * tag: obj * onClick: (unit -> unit)
    | ListBox of items: string list * selectedIndex: int * onSelected: (int -> unit)
    | Label of text: string
    | Stack of ViewElement list

type Program<'arg, 'model, 'msg, 'marker> =
    { Init: 'arg -> 'model * ((('msg -> unit) -> unit) list)
      Update: 'msg -> 'model -> 'model * ((('msg -> unit) -> unit) list)
      View: 'model -> ('msg -> unit) -> ViewElement }

type private ToolButtonItem() =
    inherit ButtonToolItem()
    member val OnClick = ignore with get, set

type private ListView() as this =
    inherit Eto.Forms.ListBox()
    do this.SelectedIndexChanged.Add(fun _ -> this.OnSelected this.SelectedIndex)
    member val Items: string list = [] with get, set
    member val OnSelected: int -> unit = ignore with get, set

type private StackView(children: Control list) =
    inherit TableLayout(children |> List.map (fun child -> TableRow([| TableCell(child) |])) |> List.toArray)
    member _.Children = children

module private View =
    let set (current: 'T) (value: 'T) (assign: 'T -> unit) = if current <> value then assign value

    let rec control (existing: Control) (element: ViewElement) : Control =
        match element, existing with
        | Label text, (:? Eto.Forms.Label as label) ->
            set label.Text text (fun text -> label.Text <- text)
            label
        | Label text, _ -> new Eto.Forms.Label(Text = text)
        | ListBox (items, selectedIndex, onSelected), (:? ListView as list) ->
            list.OnSelected <- ignore
            if list.Items <> items then
                list.Items <- items
                list.DataStore <- items |> List.map box
            set list.SelectedIndex selectedIndex (fun index -> list.SelectedIndex <- index)
            list.OnSelected <- onSelected
            list
        | ListBox _, _ -> control (new ListView()) element
        | Stack elements, (:? StackView as stack) when stack.Children.Length = elements.Length ->
            let children = List.map2 control stack.Children elements
            if List.forall2 (fun a b -> obj.ReferenceEquals(a, b)) children stack.Children then stack
            else new StackView(children)
        | Stack elements, _ -> new StackView(elements |> List.map (control null))
        | (MainForm _ | ToolButton _), _ -> invalidArg "element" "A form or a tool button is not a control"

    let rec toolItem (existing: ToolItem) (element: ViewElement) : ToolItem =
        match element, existing with
        | ToolButton (text, image, tag, onClick), (:? ToolButtonItem as item) ->
            set item.Text text (fun text -> item.Text <- text)
            if not (obj.ReferenceEquals(item.Image, image)) then item.Image <- image
            item.Tag <- tag
            item.OnClick <- onClick
            item :> ToolItem
        | ToolButton _, _ ->
            let item = new ToolButtonItem()
            item.Click.Add(fun _ -> item.OnClick ())
            toolItem item element
        | _ -> invalidArg "element" "Only tool buttons go in the toolbar"

    let form (form: Form) (element: ViewElement) =
        match element with
        | MainForm (title, size, toolBar, content) ->
            set form.Title title (fun title -> form.Title <- title)
            if form.ToolBar = null then
                form.ClientSize <- size
                form.ToolBar <- new ToolBar()
            let items = form.ToolBar.Items
            toolBar |> List.iteri (fun index element ->
                let existing = if index < items.Count then items[index] else null
                let item = toolItem existing element
                if not (obj.ReferenceEquals(item, existing)) then
                    if existing <> null then items.RemoveAt index
                    items.Insert(index, item))
            while items.Count > toolBar.Length do items.RemoveAt(items.Count - 1)
            let next = control form.Content content
            if not (obj.ReferenceEquals(next, form.Content)) then form.Content <- next
        | _ -> invalidArg "element" "The view of an application is its main form"

module Program =
    /// Builds the application and its main form from the program's first model; Run shows it.
    let startApplicationWithArgs<'arg, 'model, 'msg, 'marker> (arg: 'arg) (program: Program<'arg, 'model, 'msg, 'marker>) : Application =
        let app = new Application(Eto.Platform.Instance)
        let mainForm = new Form()
        app.MainForm <- mainForm
        let first, commands = program.Init arg
        let mutable model = first
        let rec dispatch (msg: 'msg) =
            app.AsyncInvoke(fun () ->
                let next, commands = program.Update msg model
                model <- next
                View.form mainForm (program.View model dispatch)
                for command in commands do
                    command dispatch)
        View.form mainForm (program.View model dispatch)
        for command in commands do
            command dispatch
        app

module Helper

/// Runs when the desktop's icon theme changes; Program.cs sets it to refresh the toolbar.
let mutable onThemechange: unit -> unit = ignore

/// The colour the toolbar's icons are tinted with.
let iconColor = "#000000"

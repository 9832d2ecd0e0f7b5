// Stand-in for Eto's GTK platform (the Eto.Gtk assembly, not served here): the handlers of just the
// widgets the window uses. They keep their values and draw nothing; a change marks the main window
// to be printed again (see Platform.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.GtkSharp
{
    public abstract class ControlHandler<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>, Control.IHandler
        where TWidget : Control
    {
        protected static void Changed() => ApplicationHandler.Current?.WidgetChanged();

        bool visible = true;
        public bool Visible { get => visible; set { visible = value; Changed(); } }
        public Color BackgroundColor { get; set; }
        public Size Size { get; set; } = new Size(-1, -1);
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        public bool Enabled { get; set; } = true;
        public bool HasFocus { get; private set; }
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public Point Location { get; set; }
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public bool AllowDrop { get; set; }
        public bool IsMouseCaptured => false;
        public ContextMenu ContextMenu { get; set; }

        public void Invalidate(bool invalidateChildren) => Changed();
        public void Invalidate(Rectangle rect, bool invalidateChildren) => Changed();
        public void SuspendLayout() { }
        public void ResumeLayout() => Changed();
        public void Focus() => HasFocus = true;
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) => Changed();
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) => Changed();
        public void MapPlatformCommand(string systemCommand, Command command) { }
        /// <summary>
        /// Points are only offset by this control's own Location here, not by its parents or window
        /// position, unlike Eto, which maps through the window's place on the screen.
        /// </summary>
        public PointF PointFromScreen(PointF point) => point - Location;
        public PointF PointToScreen(PointF point) => point + Location;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow() => Widget.ParentWindow;
        /// <summary>
        /// The set Size is returned here, and it is -1 by -1 until something sets it; Eto measures
        /// the control's content instead.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public void UpdateLayout() => Changed();
        /// <summary>
        /// Mouse capture always fails here and DoDragDrop does nothing, while Eto's GTK platform
        /// captures the pointer and starts a drag.
        /// </summary>
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture gesture) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture gesture) { }

        // Container members, for the handlers that hold other controls.
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
    }

    public class FormHandler : ControlHandler<Form, Form.ICallback>, Form.IHandler
    {
        public FormHandler() => Visible = false;

        string title;
        ToolBar toolBar;
        Control content;

        public string Title { get => title; set { title = value; Changed(); } }
        public ToolBar ToolBar { get => toolBar; set { toolBar = value; Changed(); } }
        public Control Content { get => content; set { content = value; Changed(); } }
        public override IEnumerable<Control> VisualControls => content == null ? Enumerable.Empty<Control>() : new[] { content };

        public void Show()
        {
            Visible = true;
            Callback.OnShown(Widget, EventArgs.Empty);
        }

        public void Close()
        {
            Visible = false;
            Callback.OnClosed(Widget, EventArgs.Empty);
        }

        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Rectangle Bounds { get => new Rectangle(Location, Size); set { Location = value.Location; Size = value.Size; } }
        public double Opacity { get; set; } = 1;
        /// <summary>
        /// Screen is always null here, while Eto gives the screen that holds the window.
        /// </summary>
        public Screen Screen => null;
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Maximizable { get; set; } = true;
        public bool Minimizable { get; set; } = true;
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; } = true;
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public Rectangle RestoreBounds => Bounds;
        public WindowStyle WindowStyle { get; set; }
        /// <summary>
        /// Fixed at 1 here whatever the display's scaling, while Eto reports the screen's scale
        /// factor.
        /// </summary>
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
        /// <summary>
        /// BringToFront, SendToBack and SetOwner do nothing here, while Eto restacks the window or
        /// sets its owner.
        /// </summary>
        public void BringToFront() { }
        public void SendToBack() { }
        public void SetOwner(Window owner) { }
    }

    public class ToolBarHandler : WidgetHandler<object, ToolBar>, ToolBar.IHandler
    {
        public void AddButton(ToolItem button, int index) => ApplicationHandler.Current?.WidgetChanged();
        public void RemoveButton(ToolItem button, int index) => ApplicationHandler.Current?.WidgetChanged();
        public void Clear() => ApplicationHandler.Current?.WidgetChanged();
        public ToolBarTextAlign TextAlign { get; set; }
        public ToolBarDock Dock { get; set; }
    }

    public class ButtonToolItemHandler : WidgetHandler<object, ButtonToolItem>, ButtonToolItem.IHandler
    {
        string text;
        Image image;

        public string Text { get => text; set { text = value; ApplicationHandler.Current?.WidgetChanged(); } }
        public Image Image { get => image; set { image = value; ApplicationHandler.Current?.WidgetChanged(); } }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public void CreateFromCommand(Command command) { }
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
    }

    public class ListBoxHandler : ControlHandler<ListBox, ListBox.ICallback>, ListBox.IHandler
    {
        IEnumerable<object> dataStore;
        int selectedIndex = -1;

        public IEnumerable<object> DataStore { get => dataStore; set { dataStore = value; Changed(); } }

        /// <summary>Raises SelectedIndexChanged when the selection moves, as GTK does.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (value == selectedIndex)
                    return;
                selectedIndex = value;
                Changed();
                Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }

        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
        public IIndirectBinding<Image> ItemImageBinding { get; set; }
        public BorderType Border { get; set; }
    }

    public class LabelHandler : ControlHandler<Label, Label.ICallback>, Label.IHandler
    {
        string text;

        public string Text { get => text; set { text = value; Changed(); } }
        public Color TextColor { get; set; }
        public Font Font { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
        public bool UseMnemonic { get; set; }
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class TableLayoutHandler : ControlHandler<TableLayout, TableLayout.ICallback>, TableLayout.IHandler
    {
        readonly SortedDictionary<(int Row, int Column), Control> cells = new();
        readonly HashSet<int> scaledColumns = new(), scaledRows = new();

        public override IEnumerable<Control> VisualControls => cells.Values;

        public void CreateControl(int cols, int rows) => cells.Clear();
        public void Add(Control child, int x, int y)
        {
            cells.Remove((y, x));
            if (child != null)
                cells[(y, x)] = child;
            Changed();
        }
        public void Move(Control child, int x, int y)
        {
            Remove(child);
            Add(child, x, y);
        }
        public void Remove(Control child)
        {
            foreach (var cell in cells.Where(cell => cell.Value == child).ToList())
                cells.Remove(cell.Key);
            Changed();
        }
        public bool GetColumnScale(int column) => scaledColumns.Contains(column);
        public void SetColumnScale(int column, bool scale) => _ = scale ? scaledColumns.Add(column) : scaledColumns.Remove(column);
        public bool GetRowScale(int row) => scaledRows.Contains(row);
        public void SetRowScale(int row, bool scale) => _ = scale ? scaledRows.Add(row) : scaledRows.Remove(row);
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        public void Update() => Changed();
    }

    /// <summary>A bitmap in memory: 32-bit ARGB pixels that the program can set and read back.</summary>
    public class BitmapHandler : WidgetHandler<int[], Bitmap>, Bitmap.IHandler
    {
        GCHandle pinned;

        public Size Size { get; private set; }

        /// <summary>
        /// The pixel format argument is ignored: every bitmap here stores one 32-bit ARGB int per
        /// pixel, while Eto builds the requested format.
        /// </summary>
        public void Create(int width, int height, PixelFormat pixelFormat)
        {
            Size = new Size(width, height);
            Control = new int[width * height];
        }

        public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);

        public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        {
            Create(width, height, PixelFormat.Format32bppRgba);
            var source = (Bitmap)image;
            using BitmapData data = Lock();
            // Scaling here always takes the nearest source pixel, x*sourceWidth/width, and ignores
            // the interpolation argument, which Eto applies.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    data.SetPixel(x, y, source.GetPixel(x * source.Width / width, y * source.Height / height));
        }

        /// <summary>
        /// Loading from a file or stream throws NotSupportedException here, while Eto's GTK
        /// platform decodes the image.
        /// </summary>
        public void Create(string fileName) => throw new NotSupportedException("The stand-in draws nothing: it reads no image files");
        public void Create(Stream stream) => throw new NotSupportedException("The stand-in draws nothing: it reads no image files");
        /// <summary>
        /// Saving throws NotSupportedException here, while Eto writes the image in the requested
        /// format.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) => throw new NotSupportedException("The stand-in draws nothing: it writes no image files");
        public void Save(string fileName, ImageFormat format) => throw new NotSupportedException("The stand-in draws nothing: it writes no image files");

        public Bitmap Clone(Rectangle? rectangle = null)
        {
            Rectangle area = rectangle ?? new Rectangle(Size);
            var copy = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgba);
            using BitmapData data = copy.Lock();
            for (int y = 0; y < area.Height; y++)
                for (int x = 0; x < area.Width; x++)
                    data.SetPixel(x, y, GetPixel(area.X + x, area.Y + y));
            return copy;
        }

        public Color GetPixel(int x, int y) => Color.FromArgb(Control[y * Size.Width + x]);

        public BitmapData Lock()
        {
            pinned = GCHandle.Alloc(Control, GCHandleType.Pinned);
            return new ArgbData(Widget, pinned.AddrOfPinnedObject(), Size.Width * 4);
        }

        public void Unlock(BitmapData bitmapData) => pinned.Free();

        class ArgbData : BitmapData
        {
            public ArgbData(Image image, IntPtr data, int scanWidth) : base(image, data, scanWidth, 32, null, false) { }
            public override int TranslateArgbToData(int argb) => argb;
            public override int TranslateDataToArgb(int bitmapData) => bitmapData;
            public override Color GetPixel(int x, int y) => Color.FromArgb(Marshal.ReadInt32(Data, y * ScanWidth + x * 4));
            public override void SetPixel(int x, int y, Color color) => Marshal.WriteInt32(Data, y * ScanWidth + x * 4, color.ToArgb());
        }
    }
}

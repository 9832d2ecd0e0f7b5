// Stand-in for Eto's GTK platform (the Eto.Gtk assembly, not served here). It draws nothing: it
// prints the main window (title, toolbar items with their images, list items, labels) when it is
// shown or changes, and takes a person's input as lines on standard input:
// `select <list item>`, `click <toolbar item>`, `quit` (the end of the input quits too).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.GtkSharp
{
    public class Platform : Eto.Platform
    {
        public override string ID => "Gtk";
        public override bool IsGtk => true;
        public override bool IsDesktop => true;

        public Platform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<ToolBar.IHandler>(() => new ToolBarHandler());
            Add<ButtonToolItem.IHandler>(() => new ButtonToolItemHandler());
            Add<ListBox.IHandler>(() => new ListBoxHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
        }
    }

    /// <summary>The UI loop: actions run one at a time on the thread that called Run.</summary>
    public class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        readonly BlockingCollection<Action> actions = new();
        Thread uiThread;
        bool running;
        string shown;

        internal static ApplicationHandler Current;
        bool changed;

        public ApplicationHandler() => Current = this;

        /// <summary>Marks the window to be printed again. Like GTK, the widgets belong to the UI thread once the loop runs.</summary>
        internal void WidgetChanged()
        {
            if (running && Thread.CurrentThread != uiThread)
                throw new InvalidOperationException("A widget was changed off the UI thread");
            changed = true;
        }

        /// <summary>
        /// Instead of GTK's main loop, Run takes queued actions one at a time, prints the window
        /// before each, and turns lines that a background thread reads from standard input into
        /// queued actions.
        /// </summary>
        public void Run()
        {
            uiThread = Thread.CurrentThread;
            running = true;
            Callback.OnInitialized(Widget, EventArgs.Empty);
            new Thread(ReadInput) { IsBackground = true }.Start();
            while (running)
            {
                Print();
                try { actions.Take()(); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string command = line.Trim();
                AsyncInvoke(() => Perform(command));
            }
            AsyncInvoke(Quit);
        }

        void Perform(string command)
        {
            Form form = Widget.MainForm;
            string name = command.Contains(' ') ? command[(command.IndexOf(' ') + 1)..] : "";
            if (command == "quit")
                Quit();
            else if (command.StartsWith("click ") && form.ToolBar?.Items.FirstOrDefault(item => item.Text == name) is ToolItem item)
                item.OnClick(EventArgs.Empty);
            else if (command.StartsWith("select ") && Lists(form.Content).FirstOrDefault(list => Items(list).Contains(name)) is ListBox list)
                list.SelectedIndex = Items(list).IndexOf(name);
            else
                Console.WriteLine($"? {command} (commands: select <list item>, click <toolbar item>, quit)");
        }

        static System.Collections.Generic.IEnumerable<ListBox> Lists(Control control) =>
            control is ListBox list ? new[] { list }
            : control is Container container ? container.VisualControls.SelectMany(Lists)
            : Enumerable.Empty<ListBox>();

        static System.Collections.Generic.List<string> Items(ListControl list) =>
            (list.DataStore ?? Enumerable.Empty<object>()).Select(item => list.ItemTextBinding.GetValue(item)).ToList();

        /// <summary>Prints the main window when it is shown and whenever what it shows changed.</summary>
        void Print()
        {
            Form form = Widget.MainForm;
            if (!changed || form == null || !form.Visible)
                return;
            changed = false;
            var text = new StringBuilder($"== window: {form.Title}\n");
            if (form.ToolBar != null)
                text.Append("toolbar: ").AppendJoin(" | ", form.ToolBar.Items.Select(item => $"{item.Text} [{Describe(item.Image)}]")).Append('\n');
            Append(text, form.Content);
            if (text.ToString() != shown)
                Console.Write(shown = text.ToString());
        }

        static string Describe(Image image) =>
            image is Bitmap bitmap ? $"image {bitmap.Width}x{bitmap.Height} {bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2).ToHex(false)}" : "no image";

        static void Append(StringBuilder text, Control control)
        {
            if (control is ListBox list)
            {
                text.Append("list:\n");
                var items = Items(list);
                for (int i = 0; i < items.Count; i++)
                    text.Append(i == list.SelectedIndex ? "> " : "  ").Append(items[i]).Append('\n');
            }
            else if (control is Label label && !string.IsNullOrEmpty(label.Text))
                text.Append(label.Text).Append('\n');
            else if (control is Container container)
                foreach (Control child in container.VisualControls)
                    Append(text, child);
        }

        public void Quit()
        {
            var cancel = new System.ComponentModel.CancelEventArgs();
            Callback.OnTerminating(Widget, cancel);
            if (cancel.Cancel)
                return;
            running = false;
            actions.Add(() => { });
        }

        public void Invoke(Action action)
        {
            if (!running || Thread.CurrentThread == uiThread)
            {
                action();
                return;
            }
            Exception failure = null;
            using var done = new ManualResetEventSlim();
            actions.Add(() =>
            {
                try { action(); }
                catch (Exception e) { failure = e; }
                finally { done.Set(); }
            });
            done.Wait();
            if (failure != null)
                ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public void AsyncInvoke(Action action) => actions.Add(action);

        /// <summary>
        /// The URL is only printed to standard output here, while Eto opens it with the system's
        /// default handler.
        /// </summary>
        public void Open(string url) => Console.WriteLine($"open {url}");

        public void Attach(object context) => uiThread = Thread.CurrentThread;
        public bool QuitIsSupported => true;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public void OnMainFormChanged() => changed = true;
        /// <summary>
        /// Restart is not available here and always throws NotSupportedException.
        /// </summary>
        public void Restart() => throw new NotSupportedException("The stand-in cannot restart");
        public void RunIteration()
        {
            while (actions.TryTake(out Action action))
                action();
        }
        public bool IsActive => running;
        public Theme Theme { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using FileQuickie.CoreTypes;
using Microsoft.FSharp.Core;

namespace EtoApp.Gtk
{
    public static partial class Program
    {
        static bool themeChangeHooked;
        static readonly Dictionary<string, Bitmap> toolbarIcons = new();

        /// <summary>
        /// Looks the icon up in the GTK icon theme and tints its shape with the hex colour; each
        /// theme's icons are cached in iconDict. The theme's Changed signal calls Helper.onThemechange.
        /// </summary>
        static Bitmap GetIcon(Dictionary<string, Bitmap> iconDict, string hexColor, Shared.Icon icon, Unit _)
        {
            global::Gtk.IconTheme theme = global::Gtk.IconTheme.Default;
            if (!themeChangeHooked)
            {
                themeChangeHooked = true;
                theme.Changed += (sender, e) => global::Helper.onThemechange.Invoke(null);
            }
            string themeName = global::Gtk.Settings.Default.IconThemeName;
            string key = $"{themeName}/{icon}/{hexColor}";
            if (iconDict.TryGetValue(key, out Bitmap cached))
                return cached;

            string name = icon.IsRefresh ? "view-refresh-symbolic" : "folder-download-symbolic";
            using Gdk.Pixbuf pixbuf = theme.LoadIcon(name, 24, 0);
            Color tint = Color.Parse(hexColor);
            var bitmap = new Bitmap(pixbuf.Width, pixbuf.Height, PixelFormat.Format32bppRgba);
            using (BitmapData data = bitmap.Lock())
            {
                for (int y = 0; y < pixbuf.Height; y++)
                    for (int x = 0; x < pixbuf.Width; x++)
                    {
                        // The icon's shape is its alpha; the colour is the tint.
                        int alpha = pixbuf.HasAlpha ? Marshal.ReadByte(pixbuf.Pixels, y * pixbuf.Rowstride + x * pixbuf.NChannels + 3) : 255;
                        data.SetPixel(x, y, new Color(tint, alpha / 255f));
                    }
            }
            iconDict[key] = bitmap;
            return bitmap;
        }

        /// <summary>Sets the images of the main form's toolbar for the current theme.</summary>
        static void UpdateToolbar(ICoreClient<CoreModel, CoreMsg> coreClient, Unit _)
        {
            foreach (ToolItem item in Application.Instance.MainForm.ToolBar.Items)
                if (item.Tag is Shared.Icon icon)
                    item.Image = ThemeIcon(global::Helper.iconColor, icon);
        }

        /// <summary>The theme's icon, or the fallback provider's when no theme can be read (as Main decides).</summary>
        static Image ThemeIcon(string hexColor, Shared.Icon icon)
        {
            bool isIconThemeNull;
            try
            {
                isIconThemeNull = Equals(global::Gtk.IconTheme.Default, null);
            }
            catch (Exception)
            {
                isIconThemeNull = true;
            }
            return isIconThemeNull ? FSharpFunc<string, Shared.Icon>.InvokeFast(App.uiDependencies.GetIcon, hexColor, icon) : GetIcon(toolbarIcons, hexColor, icon, null);
        }
    }
}

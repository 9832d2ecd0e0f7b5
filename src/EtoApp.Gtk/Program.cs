/*
 * Starts the GTK desktop build by handing App.runApp the command-line arguments, a function that
 * runs the service's main, and a function that builds and runs the UI. The UI function wires a
 * core client proxy and a download-manager client built from its init and update functions,
 * initializes Eto on GTK, and swaps a GTK-aware icon lookup into the shared UI dependencies. It
 * then starts the Fabulous program with those three parts, keeps the toolbar in step with theme
 * changes, runs the main form, and disposes the proxy once the run loop returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using EtoApp;
using static FileQuickie.CoreClient;
using FileQuickie.CoreTypes;
using Fabulous.Eto;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace EtoApp.Gtk
{
    public static partial class Program
    {
        /// <summary>
        /// F# function values are wrapped with FuncConvert so C# lambdas can be passed where
        /// FSharpFunc is expected; F# unit is null on the C# side, which is why the lambdas return
        /// null.
        /// </summary>
        [EntryPoint]
        public static int Main(string[] args) =>
            App.runApp(
                args,
                FuncConvert.FromFunc<string[], int>(args => Service.Program.main(args)),
                FuncConvert.FromFunc<Unit, int>(_ =>
                {
                    // Downloads resolve under the user profile, e.g. a profile at /home/u gives
                    // /home/u/Downloads.
                    string GetDownloadFolder(Unit _) => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    ICoreClient<CoreModel, CoreMsg> coreClientProxy = App.createCoreClientProxy(FuncConvert.FromFunc<Unit, string>(GetDownloadFolder));
                    Services.DownloadManager.Types.DownloadDependencies downloadDependencies = new(coreClientProxy);
                    // The same download dependencies object goes to init and to every update call;
                    // the last function returns null (unit), so this client adds no subscription.
                    ICoreClient<Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg> downloadManagerClient =
                        createCoreClient<Services.DownloadManager.Types.DownloadDependencies,
                            Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg>(
                            downloadDependencies,
                            FuncConvert.FromFunc<Services.DownloadManager.Types.DownloadDependencies, Tuple<Services.DownloadManager.Types.Model, FSharpList<FSharpFunc<FSharpFunc<Services.DownloadManager.Types.Msg, Unit>, Unit>>>>(dependencies => Services.DownloadManager.State.init(dependencies)),
                            FuncConvert.FromFunc<Services.DownloadManager.Types.Msg, Services.DownloadManager.Types.Model,
                                Tuple<Services.DownloadManager.Types.Model,
                                    FSharpList<FSharpFunc<FSharpFunc<Services.DownloadManager.Types.Msg, Unit>,
                                        Unit>>>>(
                                    (msg, model) => Services.DownloadManager.State.update(downloadDependencies, msg, model)),
                            FuncConvert.FromFunc<Services.DownloadManager.Types.Model, Unit>(_ => null));

                    // Runs before any Eto bitmap, form or application object below is created.
                    Eto.Platform.Initialize(Eto.Platforms.Gtk);
                    // Captured by the icon lambda, so one dictionary lives for the whole UI run
                    // and is passed to every Program.GetIcon call.
                    Dictionary<string, Bitmap> iconDict = new();
                    FSharpFunc<string, FSharpFunc<Shared.Icon, Image>> GetIcon = FuncConvert.FromFunc<string, Shared.Icon, Image>(
                        (hexColor, icon) =>
                        {
                            // Reading the default icon theme can throw; a throw is treated the
                            // same as having no theme.
                            bool isIconThemeNull = false;
                            try
                            {
                                isIconThemeNull = Equals(global::Gtk.IconTheme.Default, null);
                            }
                            catch (Exception)
                            {
                                isIconThemeNull = true;
                            }

                            // With no theme, the shared icon source is used, called with the color
                            // and icon as two curried arguments.
                            if (isIconThemeNull)
                                return FSharpFunc<string, Shared.Icon>.InvokeFast(App.uiDependencies.GetIcon, hexColor, icon);

                            return Program.GetIcon(iconDict, hexColor, icon, null);
                        });

                    // Copies every shared dependency unchanged except GetIcon, which is replaced
                    // by the GTK-aware lookup above.
                    global::UIDependencies.UIDependencies uiDependencies = new global::UIDependencies.UIDependencies(
                        App.uiDependencies.PickFolderAsync, 
                        App.uiDependencies.PickFilesAsync, 
                        App.uiDependencies.ShareAsync, 
                        App.uiDependencies.CopyAsync, 
                        App.uiDependencies.Toast,
                        App.uiDependencies.ConfirmAsync,
                        App.uiDependencies.Message,
                        App.uiDependencies.PromptAsync,
                        App.uiDependencies.SelectionAsync,
                        App.uiDependencies.DownloadLatestVersion, 
                        App.uiDependencies.Url,
                        GetIcon,
                        App.uiDependencies.OpenUrlInBrowser, 
                        App.uiDependencies.InitialWindowSize
                    );

                    Eto.Forms.Application app = Fabulous.Eto.Program.startApplicationWithArgs<Tuple<ICoreClient<CoreModel, CoreMsg>, 
                            ICoreClient<Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg>, global::UIDependencies.UIDependencies>, global::Types.Model, global::Types.Msg, IApplication>(
                        new Tuple<ICoreClient<CoreModel, CoreMsg>, 
                                    ICoreClient<Services.DownloadManager.Types.Model, Services.DownloadManager.Types.Msg>, global::UIDependencies.UIDependencies>(coreClientProxy, downloadManagerClient, uiDependencies),
                        App.program);

                    // The toolbar rebuild is sent through Application.Instance.Invoke so it runs
                    // on the UI thread whichever thread reports the theme change.
                    global::Helper.onThemechange = FuncConvert.FromFunc<Unit, Unit>(_ => 
                        {
                            Eto.Forms.Application.Instance.Invoke(() => {
                                UpdateToolbar(coreClientProxy, null);
                            });
                            return null;
                        }
                    );
                    // Draws the toolbar once at start, since the hook above only fires on later
                    // changes.
                    UpdateToolbar(coreClientProxy, null);

                    // Blocks until the main form closes.
                    app.Run(app.MainForm);
                    // Closing the window ends its session with the service.
                    coreClientProxy.Dispose();
                    // Exit code of the UI path.
                    return 0;
                }));
    }
}

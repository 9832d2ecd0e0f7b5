/*
 * Runs one update check for the service: UpdateAttempt calls DelayedUpdate, which runs
 * UpdateStartClosure and sends any exception it throws to ReportError. UpdateStartClosure goes
 * ahead only when no clients are connected and no update is running, and it sets the shared
 * updating flag before its first await. It builds the download URLs from the OS and the process
 * architecture, finds the install folder, and fetches version.txt. It then hands that text, with
 * the folder, the zip URL and the HTTP client, to CheckForUpdate.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FileQuickie.CoreTypes;
using Service;
using FileQuickie.Updater.FuseBridge;

namespace FileQuickie.Updater
{
    internal static partial class ServiceUpdater
    {
        internal static async Task UpdateAttempt(FileQuickieService service, StringStorage storage)
        {
            Console.WriteLine("Attempting Update: {0} {1} {2}", DateTime.Now.ToString(), service.updating ? "true" : "false", service.clients.Count);

            // An attempt that finds an update running leaves its flag alone; otherwise the flag is
            // cleared in every case, even if ReportError itself throws.
            bool running = service.updating;
            try
            {
                await DelayedUpdate(service, storage);
            }
            finally
            {
                if (!running)
                    service.updating = false;
            }
        }

        private static async Task DelayedUpdate(FileQuickieService service, StringStorage storage)
        {
            try
            {
                await UpdateStartClosure(service, storage);
            }
            catch (Exception exn)
            {
                // Exceptions from any step, such as an unsupported architecture or a failed
                // download, end here and do not reach UpdateAttempt.
                await ReportError(exn);
            }
        }

        private static async Task UpdateStartClosure(FileQuickieService service, StringStorage storage)
        {
            // So we don't update while other clients are connected
            if (service.clients.Count == 0 && !service.updating)
            {
                // The flag is set before the first await. It is cleared only by the finally of
                // the UpdateAttempt that set it.
                service.updating = true;

                string platform;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    platform = "Windows";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    platform = "Linux";
                }
                else
                {
                    platform = "MacOS";
                }

                string architecture;
                if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                {
                    architecture = "x64";
                }
                else if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                {
                    architecture = "arm64";
                }
                else
                {
                    throw new Exception("Architecture not supported");
                }

                // For example, a Windows x64 process asks for
                // {downloadsUrl}/Windows/x64/latest/version.txt; any OS other than Windows or
                // Linux uses the MacOS path segment.
                string versionURI = $"{FileQuickie.Config.downloadsUrl()}/{platform}/{architecture}/latest/version.txt";
                string location = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;

                string folder;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    DirectoryInfo locationInfo = new DirectoryInfo(location);

                    // On macOS the install folder is the enclosing .app bundle, not the assembly's
                    // own directory. It is found by walking up from the assembly directory to the
                    // first ancestor whose name ends in .app.
                    while (!locationInfo.Name.EndsWith(".app"))
                    {
                        locationInfo = locationInfo.Parent;
                    }

                    folder = locationInfo.FullName;
                }
                else
                {
                    folder = location;
                }

                Console.WriteLine($"Service Location: {folder}");

                string versionFileURI = $"{FileQuickie.Config.downloadsUrl()}/{platform}/{architecture}/latest/update.zip";

                using (HttpClient client = new HttpClient())
                {
                    // CheckForUpdate is given this client, so its use of it has to end within this
                    // await, because the using block disposes the client afterwards.
                    await FetchLatestVersion(service, storage, versionURI, folder, versionFileURI, client);
                }
            }
            else
            {
                Console.WriteLine("Clients connected, can't update");
            }
        }

        private static async Task FetchLatestVersion(FileQuickieService service, StringStorage storage, string apiEndpoint, string servicePath, string zipUrl, HttpClient client)
        {
            // The raw body of version.txt is passed on unparsed to CheckForUpdate.
            string content = await client.GetStringAsync(apiEndpoint);
            await new CheckForUpdate(service, storage, servicePath, zipUrl, client).Invoke(content);
        }
    }
}

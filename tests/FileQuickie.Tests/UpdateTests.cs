using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net.Http;
using FileQuickie.CoreTypes;
using FileQuickie.Updater;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.FSharp.Core;
using Service;
using Xunit;

namespace FileQuickie.Tests
{
    /// <summary>The self-update against the download site's stand-in (stubs/update-site).</summary>
    [Collection("service")]
    public class UpdateTests
    {
        /// <summary>Builds the site with one file in its update.zip and serves it; gives its url and version file.</summary>
        static (string url, string versionFile, Process server) Site(string version)
        {
            string folder = Directory.CreateTempSubdirectory("filequickie-site-").FullName;
            // The one file packed into update.zip; its text later shows whether the update was
            // copied.
            File.WriteAllText(Path.Combine(folder, "NEWS.txt"), "what is new");
            var make = new ProcessStartInfo("bash", $"{Path.Combine(RunningService.Repo, "stubs", "update-site", "make-site.sh")} site {version} NEWS.txt")
            { WorkingDirectory = folder, RedirectStandardOutput = true };
            Process maker = Process.Start(make);
            // The script's first output line names the latest release folder, combined with the
            // site folder; its version.txt is what the second test rewrites.
            string latest = Path.Combine(folder, maker.StandardOutput.ReadLine());
            maker.WaitForExit();
            string url = RunningService.FreeUrl();
            Process server = Process.Start(new ProcessStartInfo("bash", $"{Path.Combine(RunningService.Repo, "stubs", "update-site", "serve.sh")} {Path.Combine(folder, "site")} {new Uri(url).Port}") { RedirectStandardError = true });
            using var client = new HttpClient();
            // Polls until the site answers with success, as serve.sh listens some time after its
            // process starts.
            RunningService.Eventually(() => Answers(client, url), 30, () => "The site never answered");
            return (url, Path.Combine(latest, "version.txt"), server);
        }

        static bool Answers(HttpClient client, string url)
        {
            try
            {
                // A refused connection comes out of Result as an AggregateException and counts as
                // not answering yet.
                return client.GetAsync(url).Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        [Fact]
        public void ANewerVersionIsDownloadedCopiedOverTheServiceAndTheServiceStops()
        {
            // The service runs from a copy of the test output, so the update overwrites the copy
            // and not the binaries this test runs from.
            string copy = Directory.CreateTempSubdirectory("filequickie-service-").FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            var (url, _, site) = Site("1.2.0");
            string appUrl = RunningService.FreeUrl();
            Process appServer = RunningService.StartAppServer(appUrl);
            var output = new StringBuilder();
            // The downloads address points at the site; the service prints 1.1.20231010 as its
            // version, older than the site's 1.2.0.
            Process service = RunningService.StartService(appUrl, output, copy, url);
            try
            {
                // Versions compared, locations named, script run; after that the service must exit
                // by itself.
                RunningService.WaitFor(output, "Current Version: 1.1.20231010", "Latest Version: 1.2.0", "Service Location: " + copy, "Temp Location: ", "Script done, exiting app");
                Assert.True(service.WaitForExit(30000));
                // NEWS.txt from update.zip now sits in the service folder, showing the copy went
                // over it.
                Assert.Equal("what is new", File.ReadAllText(Path.Combine(copy, "NEWS.txt")));
                StringStorage storage = Storage.userStorage();
                // User storage holds the version, the time as a tick count and the temp folder
                // holding latestService.
                Assert.Equal("1.2.0", storage.Get.Invoke("LastUpdate"));
                Assert.True(long.TryParse(storage.Get.Invoke("LastUpdateOn"), out _));
                Assert.True(File.Exists(Path.Combine(storage.Get.Invoke("LastUpdatePath"), "latestService", "NEWS.txt")));
            }
            finally
            {
                service.Kill(true);
                appServer.Kill();
                site.Kill(true);
            }
        }

        [Fact]
        public void NoDownloadForTheSameVersionWithClientsConnectedOrTwiceInADayAndASiteDownIsReported()
        {
            // The site announces the version the service runs, so the first attempt finds nothing
            // newer.
            var (url, versionFile, site) = Site("1.1.20231010");
            // Saved so the finally block can restore the address that the shared service reads.
            string downloads = Environment.GetEnvironmentVariable("FILEQUICKIE_DOWNLOADS_URL");
            // A storage file of its own, so these attempts leave the user storage alone.
            StringStorage storage = Storage.fileStorage(Path.Combine(TestHome.Folder, $"update-{Guid.NewGuid():N}.json"));
            var service = new FileQuickieService(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
            void Attempt() => ServiceUpdater.UpdateAttempt(service, storage).GetAwaiter().GetResult();
            try
            {
                Environment.SetEnvironmentVariable("FILEQUICKIE_DOWNLOADS_URL", url);
                Attempt();
                Assert.Null(storage.Get.Invoke("LastUpdate"));

                File.WriteAllText(versionFile, "1.2.0");
                // With a client connected, nothing is downloaded even though 1.2.0 is newer.
                service.clients.Add(Guid.NewGuid(), null);
                Attempt();
                Assert.Null(storage.Get.Invoke("LastUpdate"));
                service.clients.Clear();

                string lastUpdate = Directory.CreateTempSubdirectory("filequickie-update-").FullName;
                // Records an update to 1.2.0 made now, with a real folder as its path. The attempt
                // removes that folder and blanks the stored path instead of downloading again the
                // same day.
                FSharpFunc<string, string>.InvokeFast(storage.Set, "LastUpdate", "1.2.0");
                FSharpFunc<string, string>.InvokeFast(storage.Set, "LastUpdateOn", DateTime.Now.Ticks.ToString());
                FSharpFunc<string, string>.InvokeFast(storage.Set, "LastUpdatePath", lastUpdate);
                Attempt();
                Assert.False(Directory.Exists(lastUpdate));
                Assert.Equal("", storage.Get.Invoke("LastUpdatePath"));

                // An attempt while an update runs leaves that update's flag standing.
                service.updating = true;
                Attempt();
                Assert.True(service.updating);
                service.updating = false;

                // With the site down, the attempt must end without leaving updating set.
                site.Kill(true);
                site.WaitForExit();
                Attempt();
                Assert.False(service.updating);
            }
            finally
            {
                // Restored even when an assertion fails, since the running service and other tests
                // read this variable.
                Environment.SetEnvironmentVariable("FILEQUICKIE_DOWNLOADS_URL", downloads);
                site.Kill(true);
            }
        }
    }
}

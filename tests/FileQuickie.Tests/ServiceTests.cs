using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using FileQuickie.CoreTypes;
using FileQuickie.Updater;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;
using Xunit;

namespace FileQuickie.Tests
{
    /// <summary>The executable with --service: waits for the app server, starts, mounts and stops.</summary>
    [Collection("service")]
    public class ServiceStartTests
    {
        [Fact]
        public void ServiceWaitsForTheAppServerStartsMountsAndStopsOnSigterm()
        {
            // The service starts before anything listens on this url, so it must first report
            // waiting for a connection.
            string url = RunningService.FreeUrl();
            var output = new StringBuilder();
            Process service = RunningService.StartService(url, output);
            Process appServer = null;
            try
            {
                RunningService.WaitFor(output, "Waiting for internet connection...");
                // Only now the app server starts on that url, letting the service start its server
                // and mount the drive under the test HOME.
                appServer = RunningService.StartAppServer(url);
                RunningService.WaitFor(output, "Internet connection established.", "Starting server", "Server listening", "Drive mounted on " + Path.Combine(TestHome.Folder, "FileQuickieDrive"));
                // Stops it with SIGTERM, as the system would; it must exit within 20 seconds,
                // having printed each shutdown step.
                Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                Assert.True(service.WaitForExit(20000));
                RunningService.WaitFor(output, "Stopping Core", "Stopped", "Unmounting", "Unmounted");
            }
            finally
            {
                // Kill(true) ends the whole process tree in case a failed step left the service
                // running.
                service.Kill(true);
                // Stays null when the waiting message never came.
                appServer?.Kill();
            }
        }
    }

    /// <summary>The drive, driven as the kernel would drive it.</summary>
    public class DriveTests
    {
        /// <summary>
        /// The disk folder behind the drive's paths: drive path dir + "/a.txt" is the file Root +
        /// dir + "/a.txt".
        /// </summary>
        static readonly string Root = Path.Combine(TestHome.Folder, "FileQuickie");

        static (FileQuickieFileSystem drive, string folder) Drive()
        {
            var deps = new CoreTypes.Dependencies(ServiceUpdater.MachineNameProvider.Instance, Storage.userStorage(), ServiceUpdater.FileSystemFactory.Instance,
                ServiceUpdater.EmptyString.Instance, ServiceUpdater.IgnoreNotification.Instance);
            var core = CoreClient.createCoreClient(deps, ServiceUpdater.InitFunction.InitInstance, ServiceUpdater.UpdateFunction.UpdateInstance, ServiceUpdater.DisposeFunction.DisposeInstance);
            // Starts with "/", so the same string is the drive path and, appended to Root, the
            // disk path; each test also gets an empty sub folder.
            string folder = "/drive-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Root + folder + "/sub");
            return (new FileQuickieFileSystem(core), folder);
        }

        static Stat GetAttr(FileQuickieFileSystem drive, string path)
        {
            // Fails the test on any error, so callers get a valid stat.
            Assert.Equal((Errno)0, drive.OnGetPathStatus(path, out Stat stat));
            return stat;
        }

        static string[] ReadDir(FileQuickieFileSystem drive, string path)
        {
            Assert.Equal((Errno)0, drive.OnReadDirectory(path, new OpenedPathInfo(), out IEnumerable<DirectoryEntry> entries));
            // Sorted, so the assertions don't depend on the order in which the drive lists
            // entries.
            return entries.Select(e => e.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DriveCreatesWritesReadsBackInPiecesAndMovesAndRemoves()
        {
            var (drive, dir) = Drive();
            // 10000 bytes cycling through 0 to 250, so a piece in the wrong place shows up as
            // wrong bytes.
            byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
            var created = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnCreateHandle(dir + "/big.bin", created, FilePermissions.DEFFILEMODE));
            // Written as 6000 and then 4000 bytes at their offsets.
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/big.bin", created, content[..6000], 0, out _));
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/big.bin", created, content[6000..], 6000, out _));
            // Rewrites the first 100 bytes with the same values: the size must stay 10000, so a
            // write at offset 0 must not truncate.
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/big.bin", created, content[..100], 0, out _));
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/big.bin", created));
            Assert.Equal(10000, GetAttr(drive, dir + "/big.bin").st_size);
            Assert.Equal(FilePermissions.S_IFDIR, GetAttr(drive, dir + "/sub").st_mode & FilePermissions.S_IFMT);

            var opened = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnOpenHandle(dir + "/big.bin", opened));
            var read = new List<byte>();
            // Reads backwards at offsets 8192, 4096 and 0; the first read returns only 1808 bytes
            // (10000 - 8192), and each piece goes to the front, so the list ends in file order.
            for (int offset = 8192; offset >= 0; offset -= 4096)
            {
                var buffer = new byte[4096];
                Assert.Equal((Errno)0, drive.OnReadHandle(dir + "/big.bin", opened, buffer, offset, out int n));
                read.InsertRange(0, buffer.Take(n));
            }
            Assert.Equal(content, read);
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/big.bin", opened));
            // Both handles are released, so the drive's handle table must be empty.
            Assert.Empty(drive.handles);

            Assert.Equal((Errno)0, drive.OnCreateDirectory(dir + "/photos", FilePermissions.ACCESSPERMS));
            Assert.Equal((Errno)0, drive.OnRenamePath(dir + "/big.bin", dir + "/photos/big.bin"));
            // After the rename the file is gone from the folder, leaving photos and sub.
            Assert.Equal(new[] { "photos", "sub" }, ReadDir(drive, dir));
            Assert.Equal(new[] { "big.bin" }, ReadDir(drive, dir + "/photos"));
            Assert.Equal((Errno)0, drive.OnRemoveFile(dir + "/photos/big.bin"));
            // The folder can be removed only once its file is gone.
            Assert.Equal((Errno)0, drive.OnRemoveDirectory(dir + "/photos"));
            Assert.Equal(new[] { "sub" }, ReadDir(drive, dir));
        }

        [Fact]
        public void GetAttrOfAMissingPathIsEnoentAlsoRightAfterItsListingWasCached()
        {
            var (drive, dir) = Drive();
            File.WriteAllText(Root + dir + "/a.txt", "a");
            // Looked up before any listing of the folder.
            Assert.Equal(Errno.ENOENT, drive.OnGetPathStatus(dir + "/missing.txt", out _));
            // This listing is the one the test name calls cached; the old name must still answer
            // ENOENT after the rename.
            Assert.Equal(new[] { "a.txt", "sub" }, ReadDir(drive, dir));
            Assert.Equal(1, GetAttr(drive, dir + "/a.txt").st_size);
            Assert.Equal((Errno)0, drive.OnRenamePath(dir + "/a.txt", dir + "/b.txt"));
            Assert.Equal(Errno.ENOENT, drive.OnGetPathStatus(dir + "/a.txt", out _));
            Assert.Equal(Errno.ENOENT, drive.OnRemoveFile(dir + "/a.txt"));
        }

        [Fact]
        public void WriteThroughAnOpenHandleLandsAtItsOffsetAndGetAttrSeesTheNewSize()
        {
            var (drive, dir) = Drive();
            // Ten bytes written straight to disk, not through the drive.
            File.WriteAllText(Root + dir + "/c.txt", "0123456789");
            Assert.Equal(10, GetAttr(drive, dir + "/c.txt").st_size);
            var opened = new OpenedPathInfo();
            Assert.Equal((Errno)0, drive.OnOpenHandle(dir + "/c.txt", opened));
            // Offset 4 replaces "45" in the middle.
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/c.txt", opened, Encoding.ASCII.GetBytes("ab"), 4, out _));
            // Offset 10 is the end, so XYZ grows the file to 13 bytes.
            Assert.Equal((Errno)0, drive.OnWriteHandle(dir + "/c.txt", opened, Encoding.ASCII.GetBytes("XYZ"), 10, out _));
            Assert.Equal((Errno)0, drive.OnReleaseHandle(dir + "/c.txt", opened));
            Assert.Equal("0123ab6789XYZ", File.ReadAllText(Root + dir + "/c.txt"));
            // After release GetAttr must report 13, not the 10 seen before.
            Assert.Equal(13, GetAttr(drive, dir + "/c.txt").st_size);
        }
    }
}

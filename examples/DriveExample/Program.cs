// Example: builds the service's real core client and drive (FileQuickieFileSystem) over a fresh temp
// HOME, whose ~/FileQuickie folder the drive serves, and calls the drive's operations in the order and
// shape the kernel's FUSE requests would, printing each result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FileQuickie.CoreTypes;
using FileQuickie.Updater;
using Mono.Fuse.NETStandard;
using Mono.Unix.Native;
using Service;

// Each run gets a new temp folder, so the drive starts with only the files written below.
string home = Directory.CreateTempSubdirectory("filequickie-drive-").FullName;
// Both variables are set before any service object below is created, so anything those objects
// read from them points inside the temp folder.
Environment.SetEnvironmentVariable("HOME", home);
Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
// Drive paths are relative to this folder: for example, "/docs/readme.md" names
// root/docs/readme.md.
string root = Path.Combine(home, "FileQuickie");
Directory.CreateDirectory(Path.Combine(root, "docs"));
File.WriteAllText(Path.Combine(root, "notes.txt"), "hello, drive\n");
File.WriteAllText(Path.Combine(root, "docs", "readme.md"), "# docs\n");
Console.WriteLine($"HOME={home}");

var dependencies = new Dependencies(ServiceUpdater.MachineNameProvider.Instance, Storage.userStorage(), ServiceUpdater.FileSystemFactory.Instance,
    ServiceUpdater.EmptyString.Instance, ServiceUpdater.IgnoreNotification.Instance);
using ICoreClient<CoreModel, CoreMsg> coreClient = FileQuickie.CoreClient.createCoreClient(dependencies,
    ServiceUpdater.InitFunction.InitInstance, ServiceUpdater.UpdateFunction.UpdateInstance, ServiceUpdater.DisposeFunction.DisposeInstance);
// The using declarations dispose the drive and the core client when the top-level program ends.
using var drive = new FileQuickieFileSystem(coreClient) { MountPoint = Path.Combine(home, "FileQuickieDrive") };

void GetAttr(string path)
{
    Errno errno = drive.OnGetPathStatus(path, out Stat stat);
    // S_IFMT masks the file-type bits of st_mode. Only directories are singled out; anything else
    // prints as a regular file with its size.
    string kind = (stat.st_mode & FilePermissions.S_IFMT) == FilePermissions.S_IFDIR ? "directory" : $"regular file, size {stat.st_size}";
    // On a nonzero errno, such as for /missing.txt, only the code is printed.
    Console.WriteLine($"getattr {path} -> {errno}{(errno == 0 ? ", " + kind : "")}");
}

void ReadDir(string path)
{
    Errno errno = drive.OnReadDirectory(path, new OpenedPathInfo(), out IEnumerable<DirectoryEntry> entries);
    // Sorting the names keeps the printed listing independent of the order the drive returns
    // entries in.
    Console.WriteLine($"readdir {path} -> {errno} [{string.Join(", ", entries.Select(e => e.Name).OrderBy(n => n))}]");
}

GetAttr("/notes.txt");
GetAttr("/docs");
GetAttr("/missing.txt");
ReadDir("/");
ReadDir("/docs");

// A file bigger than one 4096-byte read buffer, written in two pieces.
byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 % 251)).ToArray();
var created = new OpenedPathInfo();
// The same OpenedPathInfo goes to the writes and the release, so they see whatever handle create
// stored in it.
Console.WriteLine($"create /big.bin -> {drive.OnCreateHandle("/big.bin", created, FilePermissions.DEFFILEMODE)}");
// The pieces (0, 6000) and (6000, 4000) together cover all 10000 bytes with no gap or overlap.
foreach ((int offset, int length) in new[] { (0, 6000), (6000, 4000) })
{
    Errno errno = drive.OnWriteHandle("/big.bin", created, content[offset..(offset + length)], offset, out int written);
    Console.WriteLine($"write /big.bin at {offset} -> {errno}, {written} bytes");
}
Console.WriteLine($"release /big.bin -> {drive.OnReleaseHandle("/big.bin", created)}");
GetAttr("/big.bin");

var opened = new OpenedPathInfo();
Console.WriteLine($"open /big.bin -> {drive.OnOpenHandle("/big.bin", opened)}");
var readBack = new List<byte>();
// Reads start at 0, 4096 and 8192. The last one asks for 4096 bytes, but only 10000 - 8192 = 1808
// remain.
for (long offset = 0; offset < content.Length; offset += 4096)
{
    var buffer = new byte[4096];
    Errno errno = drive.OnReadHandle("/big.bin", opened, buffer, offset, out int read);
    // Only the first read bytes are compared with the same range of content, so a short final read
    // is still checked.
    bool same = buffer.Take(read).SequenceEqual(content.Skip((int)offset).Take(read));
    readBack.AddRange(buffer.Take(read));
    Console.WriteLine($"read /big.bin at {offset} -> {errno}, {read} bytes, {(same ? "match" : "DIFFER")}");
}
Console.WriteLine($"read back whole file: {(readBack.SequenceEqual(content) ? "bytes match" : "bytes DIFFER")}");
Console.WriteLine($"release /big.bin -> {drive.OnReleaseHandle("/big.bin", opened)}");

Console.WriteLine($"mkdir /photos -> {drive.OnCreateDirectory("/photos", FilePermissions.ACCESSPERMS)}");
Console.WriteLine($"rename /notes.txt -> /photos/notes.txt: {drive.OnRenamePath("/notes.txt", "/photos/notes.txt")}");
ReadDir("/");
ReadDir("/photos");
// This lookup runs after the rename, when /notes.txt is no longer at the root.
GetAttr("/notes.txt");
// The file is removed first so that /photos is empty when rmdir runs.
Console.WriteLine($"unlink /photos/notes.txt -> {drive.OnRemoveFile("/photos/notes.txt")}");
Console.WriteLine($"rmdir /photos -> {drive.OnRemoveDirectory("/photos")}");
ReadDir("/");
GetAttr("/photos");
// The top-level return value becomes the process exit code, 0 whatever errnos were printed.
return 0;

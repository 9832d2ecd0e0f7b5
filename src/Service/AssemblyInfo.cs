using System.Runtime.CompilerServices;

// The drive example and the tests drive the service's internals as the kernel and a window would.
[assembly: InternalsVisibleTo("DriveExample")]
[assembly: InternalsVisibleTo("FileQuickie.Tests")]

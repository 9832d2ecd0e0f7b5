using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace FileQuickie.Tests
{
    /// <summary>Every test run gets its own HOME, so nothing touches the user's folders.</summary>
    internal static class TestHome
    {
        internal static string Folder;

        [ModuleInitializer]
        internal static void Set()
        {
            Folder = Directory.CreateTempSubdirectory("filequickie-home-").FullName;
            Environment.SetEnvironmentVariable("HOME", Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, ".config"));
        }
    }
}

using System;
using System.IO;
using Xunit;

// The tests share the per-user folders below, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]


namespace NetSpot.Deployment.Tests {
    /// <summary>
    /// Points the per-user folders (under Mono, XDG_CONFIG_HOME and XDG_DATA_HOME) at a temporary
    /// folder, so the tests keep apart from the user's own logs and application cache.
    /// </summary>
    internal static class TestFolders {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "netspot-tests-" + Guid.NewGuid().ToString("N"));


        static TestFolders() {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }


        /// <summary>
        /// Returns the log folder that the Debugger names, emptied.
        /// </summary>
        public static string CleanLogFolder() {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldatro", "NetSpot Installer", "Logs");


            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);

            return (path);
        }
    }
}

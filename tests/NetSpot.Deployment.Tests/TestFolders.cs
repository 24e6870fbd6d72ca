using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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


        /// <summary>
        /// Writes a deployment of the files (names and texts in turns) into a new folder and returns
        /// its manifest's address; the first file is the application's entry.
        /// </summary>
        public static Uri WriteDeployment(string version, params string[] files) {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            StringBuilder manifest = new StringBuilder("<assembly xmlns=\"urn:schemas-microsoft-com:asm.v2\"><assemblyIdentity name=\"test.application\" version=\"" + version + "\" />");


            for (int i = 0; i < files.Length; i += 2) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, files[i])));
                File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
                manifest.Append("<dependency><dependentAssembly codebase=\"" + files[i] + "\" size=\"" + Encoding.UTF8.GetByteCount(files[i + 1]) + "\" /></dependency>");
            }
            File.WriteAllText(Path.Combine(folder, "test.application"), manifest.Append("</assembly>").ToString());

            return (new Uri(Path.Combine(folder, "test.application")));
        }

        /// <summary>
        /// Starts the stand-in server on a free port of this machine, storing reports in a new
        /// folder; returns the server's address.
        /// </summary>
        public static Uri StartServer(out string reportsFolder, out HttpListener server) {
            string prefix = "http://localhost:" + FreePort() + "/";


            reportsFolder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            server = Stubs.Server.Start(prefix, Root, reportsFolder);

            return (new Uri(prefix));
        }
        /// <summary>
        /// Returns a port of this machine that nothing listens on.
        /// </summary>
        public static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);


            listener.Start();
            try {
                return (((IPEndPoint) listener.LocalEndpoint).Port);
            } finally {
                listener.Stop();
            }
        }
    }
}

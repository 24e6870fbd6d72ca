// Stand-in for the ClickOnce runtime's InPlaceHostingManager (System.Deployment.dll), which exists
// only on Windows: the framework's names and signatures for just the members that the installer
// calls. It reads the deployment manifest from an http or file address (the version from its
// assemblyIdentity, the files from its dependency/dependentAssembly codebase and size attributes),
// downloads the files into a per-user cache folder with progress events, and starts the first
// file as a process.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;


namespace System.Deployment.Application {
    /// <summary>
    /// Downloads and starts a ClickOnce application from its deployment manifest.
    /// </summary>
    public class InPlaceHostingManager : IDisposable {
        private Uri m_ManifestUri;
        private Version m_Version;
        private string m_CacheFolder;
        private List<KeyValuePair<string, long>> m_Files;
        private volatile bool m_IsCanceled;
        private volatile WebRequest m_Request;


        /// <summary>
        /// Raised when the manifest has been read, has failed or was canceled.
        /// </summary>
        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        /// <summary>
        /// Raised as the application's files download.
        /// </summary>
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        /// <summary>
        /// Raised when the download has ended, has failed or was canceled.
        /// </summary>
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;


        /// <summary>
        /// Initializes a new instance for the deployment manifest at the address.
        /// </summary>
        /// <exception cref="ArgumentNullException">The address is null.</exception>
        /// <exception cref="ArgumentException">The address is not an absolute http, https or file address.</exception>
        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess) {
            if (deploymentManifest == null) {
                throw (new ArgumentNullException("deploymentManifest"));
            }
            if (!deploymentManifest.IsAbsoluteUri || !(deploymentManifest.Scheme == Uri.UriSchemeHttp || deploymentManifest.Scheme == Uri.UriSchemeHttps || deploymentManifest.Scheme == Uri.UriSchemeFile)) {
                throw (new ArgumentException("Only absolute http, https and file addresses are supported.", "deploymentManifest"));
            }

            m_ManifestUri = deploymentManifest;
        }


        /// <summary>
        /// Reads the deployment manifest in the background and raises <see cref="GetManifestCompleted"/>.
        /// </summary>
        public void GetManifestAsync() {
            m_IsCanceled = false;
            Task.Run(delegate {
                Exception error = null;

                try {
                    ReadManifest(Download(m_ManifestUri));
                } catch (Exception exc) {
                    error = exc;
                }
                OnCompleted(GetManifestCompleted, new GetManifestCompletedEventArgs(m_Version, error, m_IsCanceled));
            });
        }
        /// <summary>
        /// Checks that the application can be installed: its cache folder must be writable.
        /// </summary>
        /// <exception cref="InvalidOperationException">The manifest has not been read.</exception>
        public void AssertApplicationRequirements(bool grantApplicationTrust) {
            if (m_Files == null) {
                throw (new InvalidOperationException("The manifest has not been read."));
            }

            Directory.CreateDirectory(m_CacheFolder);
            File.Create(Path.Combine(m_CacheFolder, ".probe"), 1, FileOptions.DeleteOnClose).Dispose();
        }
        /// <summary>
        /// Downloads the application's files in the background, raising <see cref="DownloadProgressChanged"/>
        /// and at the end <see cref="DownloadApplicationCompleted"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException">The manifest has not been read.</exception>
        public void DownloadApplicationAsync() {
            if (m_Files == null) {
                throw (new InvalidOperationException("The manifest has not been read."));
            }

            m_IsCanceled = false;
            Task.Run(delegate {
                Exception error = null;

                try {
                    DownloadFiles();
                } catch (Exception exc) {
                    error = exc;
                }
                OnCompleted(DownloadApplicationCompleted, new DownloadApplicationCompletedEventArgs(error, m_IsCanceled));
            });
        }
        /// <summary>
        /// Cancels the running read or download; it then completes as canceled.
        /// </summary>
        public void CancelAsync() {
            WebRequest request = m_Request;

            m_IsCanceled = true;
            if (request != null) {
                request.Abort();
            }
        }
        /// <summary>
        /// Starts the downloaded application: its first file, a managed .exe directly, else through /bin/sh.
        /// </summary>
        public ObjectHandle Execute() {
            string entry = LocalPath(m_Files[0].Key);
            ProcessStartInfo info = new ProcessStartInfo(entry) { UseShellExecute = false, WorkingDirectory = m_CacheFolder };

            if (!entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                info.FileName = "/bin/sh";
                info.Arguments = "\"" + entry + "\"";
            }
            Process.Start(info);

            return (null);
        }
        public void Dispose() {
            CancelAsync();
        }


        private void ReadManifest(byte[] data) {
            XElement root;
            XAttribute version;
            List<KeyValuePair<string, long>> files = new List<KeyValuePair<string, long>>();

            try {
                using (MemoryStream stream = new MemoryStream(data)) {
                    root = XDocument.Load(stream).Root;
                }
            } catch (XmlException exc) {
                throw (new InvalidDeploymentException("The deployment manifest is not valid XML.", exc));
            }

            XElement identity = root.Elements().FirstOrDefault(o => o.Name.LocalName == "assemblyIdentity");
            version = (identity != null) ? identity.Attribute("version") : null;
            if (version == null || !Version.TryParse(version.Value, out m_Version)) {
                throw (new InvalidDeploymentException("The deployment manifest has no valid assemblyIdentity version."));
            }
            foreach (XElement assembly in root.Descendants().Where(o => o.Name.LocalName == "dependentAssembly")) {
                long size;

                if (assembly.Attribute("codebase") == null || assembly.Attribute("size") == null || !long.TryParse(assembly.Attribute("size").Value, out size)) {
                    throw (new InvalidDeploymentException("A dependentAssembly lacks its codebase or size."));
                }
                files.Add(new KeyValuePair<string, long>(assembly.Attribute("codebase").Value.Replace('\\', '/'), size));
            }
            if (files.Count == 0) {
                throw (new InvalidDeploymentException("The deployment manifest names no files."));
            }

            m_CacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps",
                (string) identity.Attribute("name") ?? "application", m_Version.ToString());
            m_Files = files;
        }
        private void DownloadFiles() {
            long total = m_Files.Sum(o => o.Value);
            long done = 0;

            OnProgress(done, total, DeploymentProgressState.DownloadingApplicationInformation);
            foreach (KeyValuePair<string, long> file in m_Files) {
                byte[] data = Download(new Uri(m_ManifestUri, file.Key));

                if (data.Length != file.Value) {
                    throw (new InvalidDeploymentException("The size of " + file.Key + " differs from the manifest."));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(LocalPath(file.Key)));
                File.WriteAllBytes(LocalPath(file.Key), data);

                done += data.Length;
                OnProgress(done, total, DeploymentProgressState.DownloadingApplicationFiles);
            }
        }
        /// <summary>
        /// Reads the whole resource at the address; a failure to reach it is a <see cref="DeploymentDownloadException"/>.
        /// </summary>
        private byte[] Download(Uri uri) {
            try {
                if (m_IsCanceled) {
                    throw (new WebException("The operation was canceled.", WebExceptionStatus.RequestCanceled));
                }
                WebRequest request = WebRequest.Create(uri);
                IAsyncResult pending;

                m_Request = request;
                pending = request.BeginGetResponse(null, null);
                // Mono loses an Abort that comes while the connection is being made, so a cancel
                // is also looked for while the response is awaited.
                while (!pending.AsyncWaitHandle.WaitOne(100)) {
                    if (m_IsCanceled) {
                        request.Abort();
                        throw (new WebException("The operation was canceled.", WebExceptionStatus.RequestCanceled));
                    }
                }
                using (WebResponse response = request.EndGetResponse(pending))
                using (Stream source = response.GetResponseStream())
                using (MemoryStream target = new MemoryStream()) {
                    source.CopyTo(target);

                    return (target.ToArray());
                }
            } catch (Exception exc) when (exc is WebException || exc is IOException) {
                throw (new DeploymentDownloadException("Unable to download " + uri + ".", exc));
            } finally {
                m_Request = null;
            }
        }
        private string LocalPath(string codebase) {
            return (Path.Combine(m_CacheFolder, codebase.Replace('/', Path.DirectorySeparatorChar)));
        }
        private void OnProgress(long done, long total, DeploymentProgressState state) {
            DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(done, total, state));
        }
        private void OnCompleted<T>(EventHandler<T> handler, T args) where T : AsyncCompletedEventArgs {
            handler?.Invoke(this, args);
        }
    }


    /// <summary>
    /// Carries the outcome of <see cref="InPlaceHostingManager.GetManifestAsync"/>.
    /// </summary>
    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs {
        private Version m_Version;


        /// <summary>
        /// Returns the application's version from the manifest.
        /// </summary>
        public Version Version {
            get {
                RaiseExceptionIfNecessary();

                return (m_Version);
            }
        }


        internal GetManifestCompletedEventArgs(Version version, Exception error, bool cancelled) : base(error, cancelled, null) {
            m_Version = version;
        }
    }


    /// <summary>
    /// Carries the outcome of <see cref="InPlaceHostingManager.DownloadApplicationAsync"/>.
    /// </summary>
    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs {
        internal DownloadApplicationCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) {
        }
    }
}

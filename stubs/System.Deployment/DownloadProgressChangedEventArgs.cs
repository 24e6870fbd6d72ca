// Stand-in for the ClickOnce runtime (System.Deployment.dll), which exists only on Windows: the
// framework's name and signature for the progress of a download, as the installer reads it.
using System.ComponentModel;


namespace System.Deployment.Application {
    /// <summary>
    /// Describes the stage of a download.
    /// </summary>
    public enum DeploymentProgressState {
        DownloadingDeploymentInformation,
        DownloadingApplicationInformation,
        DownloadingApplicationFiles
    }


    /// <summary>
    /// Carries the progress of a download: its stage, the bytes done and the bytes in all.
    /// </summary>
    public class DownloadProgressChangedEventArgs : ProgressChangedEventArgs {
        private long m_BytesCompleted;
        private long m_BytesTotal;
        private DeploymentProgressState m_State;


        /// <summary>
        /// Returns the number of bytes downloaded so far.
        /// </summary>
        public long BytesCompleted {
            get { return (m_BytesCompleted); }
        }
        /// <summary>
        /// Returns the number of bytes to download in all.
        /// </summary>
        public long BytesTotal {
            get { return (m_BytesTotal); }
        }
        /// <summary>
        /// Returns the stage of the download.
        /// </summary>
        public DeploymentProgressState State {
            get { return (m_State); }
        }


        /// <summary>
        /// Initializes a new instance; the percentage is the share of the bytes done.
        /// </summary>
        internal DownloadProgressChangedEventArgs(long bytesCompleted, long bytesTotal, DeploymentProgressState state)
            : base(bytesTotal > 0 ? (int) (bytesCompleted * 100 / bytesTotal) : 0, null) {
            m_BytesCompleted = bytesCompleted;
            m_BytesTotal = bytesTotal;
            m_State = state;
        }
    }
}

// Stand-in for the ClickOnce runtime (System.Deployment.dll), which exists only on Windows: the
// framework's exceptions that the installer tells apart.


namespace System.Deployment.Application {
    /// <summary>
    /// The base of the deployment errors.
    /// </summary>
    public class DeploymentException : SystemException {
        public DeploymentException(string message, Exception innerException) : base(message, innerException) {
        }
    }


    /// <summary>
    /// A manifest or a file could not be downloaded.
    /// </summary>
    public class DeploymentDownloadException : DeploymentException {
        public DeploymentDownloadException(string message, Exception innerException) : base(message, innerException) {
        }
    }


    /// <summary>
    /// A manifest or a file is not valid.
    /// </summary>
    public class InvalidDeploymentException : DeploymentException {
        public InvalidDeploymentException(string message, Exception innerException = null) : base(message, innerException) {
        }
    }


    /// <summary>
    /// A platform that the application depends on is missing.
    /// </summary>
    public class DependentPlatformMissingException : DeploymentException {
        public DependentPlatformMissingException(string message) : base(message, null) {
        }
    }


    /// <summary>
    /// The application was not granted the trust it asks for.
    /// </summary>
    public class TrustNotGrantedException : DeploymentException {
        public TrustNotGrantedException(string message) : base(message, null) {
        }
    }
}

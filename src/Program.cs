using System;
using NetSpot.Deployment.Diagnostics;


namespace NetSpot.Deployment {
    /// <summary>
    /// Starts the installer.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Opens the log repository, logs the start and closes the repository.
        /// </summary>
        private static int Main() {
            Debugger debugger = new Debugger();


            debugger.InitRepository();
            try {
                debugger.Log(ImportanceType.Info, "Installer {0} started.", typeof(Program).Assembly.GetName().Version);
            } finally {
                debugger.CloseRepository();
            }

            return (0);
        }
    }
}

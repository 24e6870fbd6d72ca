/*
 * Importance levels, ordered from most severe (0) to most detailed; Debugger writes only messages
 * numbered at or below its level.
 */
namespace NetSpot.Deployment.Diagnostics {
    internal enum ImportanceType {
        Fatal,
        Error,
        Warning,
        /// <summary>
        /// Debugger's default level, so Verbose and Debug messages are dropped.
        /// </summary>
        Info,
        Verbose,
        Debug
    }
}

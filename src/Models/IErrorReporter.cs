using System;
using System.Threading.Tasks;

namespace NetSpot.Deployment.Models
{
    /// <summary>
    /// An error reporter's behavior, clients should abide.
    /// </summary>
    public interface IErrorReporter
    {
        /// <summary>
        /// Creates the report.
        /// </summary>
        /// <param name="type">The error report type.</param>
        IErrorReport CreateReport(ErrorReportType type);

        /// <summary>
        /// Checks whether report already reported(on last failed attempt).
        /// </summary>
        /// <param name="report">The report.</param>
        bool IsAlreadyReported(IErrorReport report);

        /// <summary>
        /// Reports the error.
        /// </summary>
        /// <param name="uri">The error report Uri.</param>
        /// <param name="report">The report.</param>
        Task<bool> ReportAsync(Uri uri, IErrorReport report);

        /// <summary>
        /// Reports the error.
        /// </summary>
        /// <param name="uri">The error report Uri.</param>
        /// <param name="report">The report.</param>
        /// <param name="timeout">The timeout duration.</param>
        Task<bool> ReportAsync(Uri uri, IErrorReport report, TimeSpan timeout);
    }
}

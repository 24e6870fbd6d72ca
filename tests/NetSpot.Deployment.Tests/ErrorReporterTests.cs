/*
 * Sends ErrorReporter reports to a local HTTP server from TestFolders.StartServer, which writes
 * each received report into a folder that the test reads back. A successful ReportAsync marks that
 * report as already reported. A refused, unreachable or timed-out send returns false and leaves
 * the report unmarked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NetSpot.Deployment.Models;
using Xunit;


namespace NetSpot.Deployment.Tests {
    public class ErrorReporterTests {
        [Fact]
        public async Task ReportArrivesWithItsFieldsAndIsThenAlreadyReported() {
            string reports;
            HttpListener server;
            Uri address = TestFolders.StartServer(out reports, out server);
            ErrorReporter reporter = new ErrorReporter();
            IErrorReport report = reporter.CreateReport(ErrorReportType.Crash);
            // A second report from the same reporter shows that the reported mark belongs to each
            // report, not to the reporter.
            IErrorReport other = reporter.CreateReport(ErrorReportType.Crash);

            try {
                // The ampersand and the newline check that these characters are stored unchanged.
                report.Error = "Unable to prepare & retry";
                report.Email = "user@example.com";
                report.Log = "line 1\nline 2";
                other.Error = "another error";
                Assert.False(reporter.IsAlreadyReported(report));

                Assert.True(await reporter.ReportAsync(new Uri(address, "report"), report, TimeSpan.FromSeconds(10)));

                // The server stores one file for the single report received.
                string text = File.ReadAllText(Directory.GetFiles(reports)[0]);
                Assert.Contains("Type: Crash", text);
                Assert.Contains("Error: Unable to prepare & retry", text);
                Assert.Contains("Email: user@example.com", text);
                Assert.Contains("Log: line 1\nline 2", text);
                Assert.True(reporter.IsAlreadyReported(report));
                Assert.False(reporter.IsAlreadyReported(other));
            } finally {
                server.Stop();
            }
        }

        [Fact]
        public async Task RefusedUnreachableOrSilentAddressGivesFalse() {
            string reports;
            HttpListener server;
            Uri address = TestFolders.StartServer(out reports, out server);
            // This listener accepts connections but never answers, so only the timeout ends a
            // request sent to it.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            ErrorReporter reporter = new ErrorReporter();
            IErrorReport report = reporter.CreateReport(ErrorReportType.Feedback);

            silent.Start();
            try {
                // A null address throws rather than returning false.
                await Assert.ThrowsAsync<ArgumentNullException>(() => reporter.ReportAsync(null, report));
                // In turn: a path the server does not serve, a port nobody listens on, and a
                // silent port with a 300 ms timeout.
                Assert.False(await reporter.ReportAsync(new Uri(address, "elsewhere"), report));
                Assert.False(await reporter.ReportAsync(new Uri("http://localhost:" + TestFolders.FreePort() + "/report"), report));
                Assert.False(await reporter.ReportAsync(new Uri("http://localhost:" + ((IPEndPoint) silent.LocalEndpoint).Port + "/report"), report, TimeSpan.FromMilliseconds(300)));
                Assert.False(reporter.IsAlreadyReported(report));
            } finally {
                silent.Stop();
                server.Stop();
            }
        }
    }
}

/*
 * Tests the program end to end through a redirected console, and tests Deployer directly. Settings
 * come from a NameValueCollection that Program and Deployer read when they need them. One test
 * answers the console prompts, installs a deployment written by TestFolders, and checks that the
 * application was launched. The other checks that Deployer raises Started, keeps the last error
 * code, and sends a failure report only once.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NetSpot.Deployment.Diagnostics;
using NetSpot.Deployment.Models;
using Xunit;


namespace NetSpot.Deployment.Tests {
    public class ProgramTests {
        [Fact]
        public void MainScreenInstallsUpdatesAndLaunchesFromTypedInput() {
            string marker = Path.Combine(TestFolders.Root, Guid.NewGuid().ToString("N") + ".txt");
            NameValueCollection settings = new NameValueCollection {
                { "DeploymentUri", TestFolders.WriteDeployment("3.0.0.1", "app.sh", "echo launched > '" + marker + "'\n").ToString() },
                { "ReportUri", "" },
                { "OperationTimeout", "00:00:30" },
                { "ReportTimeout", "00:00:10" }
            };
            string logFolder = TestFolders.CleanLogFolder();
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter screen = new StringWriter();

            // Typed answers that match no option make the prompt list its options again, which is
            // why the options line appears twice in a row; the upper-case "UPDATE" is then
            // accepted.
            Console.SetIn(new StringReader("install\nsomething\nUPDATE\nFinish\n"));
            Console.SetOut(screen);
            try {
                Assert.Equal(0, Program.Run(settings));
            } finally {
                Console.SetIn(input);
                Console.SetOut(output);
            }

            Assert.Contains("Do you wish to update NetSpot. from 1.0.0.0 to 3.0.0.1?", screen.ToString());
            Assert.Contains("[Update] [Exit]" + Environment.NewLine + "[Update] [Exit]", screen.ToString());
            Assert.Contains("100% ...", screen.ToString());
            Assert.Contains("State: Succeed.", File.ReadAllText(Directory.GetFiles(logFolder, "ns_*.log")[0]));
            // The application is launched asynchronously, so the test polls for the marker for up
            // to 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) {
                Thread.Sleep(50);
            }
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public async Task DeployerRaisesStartedKeepsTheLastCodeAndReportsAFailureOnce() {
            string reports;
            HttpListener server;
            Uri address = TestFolders.StartServer(out reports, out server);
            // A listener that accepts but never answers keeps the first PrepareAsync running until
            // Cancel ends it.
            System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            NameValueCollection settings = new NameValueCollection { { "ReportUri", new Uri(address, "report").ToString() }, { "ReportTimeout", "00:00:10" } };
            Debugger debugger = new Debugger();
            // The report callback fills in the email, and its answer comes from a prompt whose
            // reader always returns "yes".
            Deployer deployer = new Deployer(new AppDeploymentComponent(TimeSpan.FromSeconds(30)), new ErrorReporter(), debugger, settings,
                delegate(IErrorReport report) { report.Email = "user@example.com"; return (new ConsolePrompt(() => "yes").Ask("Report", "Send?")); });
            int started = 0;

            TestFolders.CleanLogFolder();
            debugger.InitRepository();
            deployer.Started += delegate { started++; };
            silent.Start();
            try {
                settings["DeploymentUri"] = "http://localhost:" + ((IPEndPoint) silent.LocalEndpoint).Port + "/app.application";
                Task<AppDeploymentComponentErrorCode> prepare = deployer.PrepareAsync();

                // A second PrepareAsync while the first is running throws without raising Started,
                // so the count stays at 1.
                await Assert.ThrowsAsync<InvalidOperationException>(() => deployer.PrepareAsync());
                Assert.Equal(1, started);
                deployer.Cancel();
                Assert.Equal(AppDeploymentComponentErrorCode.Cancel, await prepare);
                // A cancelled preparation leaves nothing to report.
                Assert.False(deployer.CanReport);

                settings["DeploymentUri"] = "http://[bad";
                Assert.Equal(AppDeploymentComponentErrorCode.UriFormat, await deployer.PrepareAsync());
                settings["DeploymentUri"] = new Uri(address, "missing/app.application").ToString();
                Assert.Equal(AppDeploymentComponentErrorCode.DownloadManifestFail, await deployer.PrepareAsync());
                // Started is counted once for each of the three preparations that ran.
                Assert.Equal(3, started);
                Assert.True(deployer.CanReport);
                // CanReport depends on ReportUri as well, and reads it from the settings at each
                // call.
                settings["ReportUri"] = "";
                Assert.False(deployer.CanReport);
                settings["ReportUri"] = new Uri(address, "report").ToString();

                await deployer.ReportAsync();
                string text = File.ReadAllText(Directory.GetFiles(reports)[0]);
                // In the stored report, the newline in the error text is escaped as "\n", and
                // LastError holds the last code.
                Assert.Contains("Error: Unable to prepare.\\nAn error occurred while downloading the deployment information.", text);
                Assert.Contains("Email: user@example.com", text);
                Assert.Contains("LastError: DownloadManifestFail", text);
                // Once the failure is reported, CanReport turns false, so it is not sent again.
                Assert.False(deployer.CanReport);
            } finally {
                silent.Stop();
                server.Stop();
                debugger.CloseRepository();
            }
        }
    }
}

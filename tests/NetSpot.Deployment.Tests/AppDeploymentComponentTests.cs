using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetSpot.Deployment.Models;
using Xunit;


namespace NetSpot.Deployment.Tests {
    public class AppDeploymentComponentTests {
        [Fact]
        public async Task PreparesDeploysWithProgressAndLaunches() {
            string marker = Path.Combine(TestFolders.Root, Guid.NewGuid().ToString("N") + ".txt");
            Uri uri = TestFolders.WriteDeployment("2.3.4.5", "bin/app.sh", "echo launched > '" + marker + "'\n", "bin/data.txt", "some data");
            AppDeploymentComponent component = new AppDeploymentComponent(TimeSpan.FromSeconds(30));
            List<DownloadProgressChangedEventArgs> progress = new List<DownloadProgressChangedEventArgs>();

            component.ProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args) { progress.Add(args); };

            Assert.Equal(AppDeploymentComponentErrorCode.None, (await component.PrepareAsync(uri)).ErrorCode);
            Assert.Equal(new Version(2, 3, 4, 5), component.AvailableVersion);
            Assert.Equal(AppDeploymentComponentState.Prepared, component.State);
            // Launch is refused until the component has deployed.
            Assert.Throws<InvalidOperationException>(() => component.Launch());

            Assert.Equal(AppDeploymentComponentErrorCode.None, (await component.DeployAsync()).ErrorCode);
            Assert.Equal(AppDeploymentComponentState.Deployed, component.State);
            // Two files give three events: one before any file and one after each file, as
            // DownloadFiles raises them.
            Assert.Equal(3, progress.Count);
            Assert.Equal(DeploymentProgressState.DownloadingApplicationFiles, progress[2].State);
            Assert.Equal(progress[2].BytesTotal, progress[2].BytesCompleted);
            // The percentage is done * 100 / total, so equal byte counts give 100.
            Assert.Equal(100, progress[2].ProgressPercentage);
            // Once deployed, the component refuses to prepare again.
            await Assert.ThrowsAsync<InvalidOperationException>(() => component.PrepareAsync(uri));

            component.Launch();
            // Execute starts a first file that is not an .exe through /bin/sh, and the script then
            // writes the marker; this loop waits up to 100 × 50 ms = 5 s for it.
            for (int i = 0; i < 100 && !File.Exists(marker); i++) {
                Thread.Sleep(50);
            }
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public async Task PrepareMapsAddressAndManifestFailures() {
            Uri missing = new Uri(Path.Combine(TestFolders.Root, "missing", "test.application"));
            Uri malformed = TestFolders.WriteDeployment("1.0.0.0", "app.sh", "echo");
            Uri noVersion = TestFolders.WriteDeployment("x", "app.sh", "echo");

            File.WriteAllText(malformed.LocalPath, "not a manifest");

            await Assert.ThrowsAsync<ArgumentNullException>(() => new AppDeploymentComponent(TimeSpan.FromSeconds(5)).PrepareAsync(null));
            // The manager's constructor rejects an ftp scheme and a relative address, and both map
            // to UriFormat.
            Assert.Equal(AppDeploymentComponentErrorCode.UriFormat, await PrepareAsync(new Uri("ftp://localhost/test.application")));
            Assert.Equal(AppDeploymentComponentErrorCode.UriFormat, await PrepareAsync(new Uri("test.application", UriKind.Relative)));
            Assert.Equal(AppDeploymentComponentErrorCode.DownloadManifestFail, await PrepareAsync(missing));
            Assert.Equal(AppDeploymentComponentErrorCode.VerificationFail, await PrepareAsync(malformed));
            Assert.Equal(AppDeploymentComponentErrorCode.VerificationFail, await PrepareAsync(noVersion));
        }

        [Fact]
        public async Task DeployFailsWhenUnpreparedOrAFileCannotBeDownloaded() {
            Uri uri = TestFolders.WriteDeployment("1.0.0.0", "app.sh", "echo", "gone.txt", "text");
            AppDeploymentComponent component = new AppDeploymentComponent(TimeSpan.FromSeconds(30));

            await Assert.ThrowsAsync<InvalidOperationException>(() => component.DeployAsync());
            Assert.Equal(AppDeploymentComponentErrorCode.None, (await component.PrepareAsync(uri)).ErrorCode);
            // The manifest still names gone.txt after it is deleted, so app.sh downloads and the
            // second file then fails.
            File.Delete(new Uri(uri, "gone.txt").LocalPath);

            IAppDeploymentComponentResult result = await component.DeployAsync();

            Assert.Equal(AppDeploymentComponentErrorCode.DownloadFilesFail, result.ErrorCode);
            Assert.IsType<DeploymentDownloadException>(result.Exception);
            // A failed deploy leaves the component Prepared.
            Assert.Equal(AppDeploymentComponentState.Prepared, component.State);
        }

        [Fact]
        public async Task CancelAndTimeoutEndAnOperationThatHangs() {
            // Port 0 picks a free port; the listener never accepts or answers, so the request
            // hangs until it is canceled or times out.
            TcpListener silent = new TcpListener(System.Net.IPAddress.Loopback, 0);

            silent.Start();
            try {
                Uri uri = new Uri("http://localhost:" + ((System.Net.IPEndPoint) silent.LocalEndpoint).Port + "/test.application");
                AppDeploymentComponent component = new AppDeploymentComponent(TimeSpan.FromSeconds(30));
                Task<IAppDeploymentComponentResult> prepare = component.PrepareAsync(uri);

                // Only one operation may run at a time.
                await Assert.ThrowsAsync<InvalidOperationException>(() => component.PrepareAsync(uri));
                // The delay lets the request start, so Cancel interrupts a download that is
                // waiting for a response.
                await Task.Delay(200);
                component.Cancel();
                Assert.Equal(AppDeploymentComponentErrorCode.Cancel, (await prepare).ErrorCode);

                component = new AppDeploymentComponent(TimeSpan.FromMilliseconds(300));
                Assert.Equal(AppDeploymentComponentErrorCode.DownloadOperationTimeout, (await component.PrepareAsync(uri)).ErrorCode);
            } finally {
                silent.Stop();
            }
        }


        /// <summary>
        /// Each case gets a new component, so one case's state cannot block the next.
        /// </summary>
        private static async Task<AppDeploymentComponentErrorCode> PrepareAsync(Uri uri) {
            return ((await new AppDeploymentComponent(TimeSpan.FromSeconds(30)).PrepareAsync(uri)).ErrorCode);
        }
    }
}

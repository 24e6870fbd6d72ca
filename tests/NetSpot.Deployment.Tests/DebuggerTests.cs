/*
 * Tests the Debugger's log repository, the CmdQueue loop it relies on, and a Lang resource string.
 * Each test gets an emptied log folder from the field initializer. A test calls InitRepository
 * before logging and then ends the repository by disposing the Debugger or calling
 * CloseRepository. Before reading Content, the summary or the files, tests wait up to five seconds
 * for the Logged event to report the record they need.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NetSpot.Deployment.Diagnostics;
using NetSpot.Deployment.Localization;
using Xunit;


namespace NetSpot.Deployment.Tests {
    public class DebuggerTests {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty folder;
        /// the TestFolders static constructor has already pointed the per-user folders at a
        /// temporary root.
        /// </summary>
        private readonly string m_LogFolder = TestFolders.CleanLogFolder();


        [Fact]
        public void LogWritesRecordsAtTheLevelOrAboveToTheCurrentFile() {
            using (Debugger debugger = new Debugger()) {
                ManualResetEventSlim logged = new ManualResetEventSlim();

                // Only the "last" record sets the event, so the waits below cover all three Log
                // calls.
                debugger.Logged += delegate(object sender, LogEventArgs args) {
                    if (args.FormattedRecord.Contains("last")) {
                        logged.Set();
                    }
                };
                debugger.InitRepository();
                // Debug is below the level the test expects to be written, so "hidden" must never
                // reach Content.
                debugger.Log(ImportanceType.Debug, "hidden");
                debugger.Log(ImportanceType.Info, "shown {0}", 1);
                // With the exception overload, the record carries the exception's type in brackets
                // followed by its message.
                debugger.Log(ImportanceType.Error, new InvalidOperationException("boom"), "last");

                Assert.True(logged.Wait(5000));
                Assert.Contains("(I) > shown 1", debugger.Content);
                Assert.Contains("(E) > last", debugger.Content);
                Assert.Contains("[InvalidOperationException]: boom", debugger.Content);
                Assert.DoesNotContain("hidden", debugger.Content);
                // All records go to one current file, whose name matches the repository's
                // "ns_*.log" pattern.
                Assert.Single(Directory.GetFiles(m_LogFolder, "ns_*.log"));
            }
        }

        [Fact]
        public void InitRepositoryDeletesTheOldestWhileTwentyFilesOrTenMegabytesRemain() {
            // Twenty 1 KB files, each a day newer than the last: ns_c00 is dated 40 days back and
            // ns_c19 21 days back; only ns_c00, the oldest, is expected to go, leaving 20 files.
            for (int i = 0; i < 20; i++) {
                WriteOldLog("ns_c" + i.ToString("00") + ".log", 1024, 40 - i);
            }
            using (Debugger debugger = new Debugger()) {
                debugger.InitRepository();
            }
            Assert.False(File.Exists(Path.Combine(m_LogFolder, "ns_c00.log")));
            Assert.True(File.Exists(Path.Combine(m_LogFolder, "ns_c01.log")));
            Assert.Equal(20, Directory.GetFiles(m_LogFolder, "ns_*.log").Length);

            TestFolders.CleanLogFolder();
            // Two files: a 10 MB file dated 3 days back and a 1 KB file dated 2 days back; with
            // the size limit reached, the older large file is deleted even though only two files
            // exist.
            WriteOldLog("ns_big.log", 10 * 1024 * 1024, 3);
            WriteOldLog("ns_small.log", 1024, 2);
            using (Debugger debugger = new Debugger()) {
                debugger.InitRepository();
            }
            Assert.False(File.Exists(Path.Combine(m_LogFolder, "ns_big.log")));
            Assert.True(File.Exists(Path.Combine(m_LogFolder, "ns_small.log")));
        }

        [Fact]
        public void SummaryJoinsAllFilesAndResetDeletesThem() {
            File.WriteAllText(Path.Combine(m_LogFolder, "ns_older.log"), "older text");
            // No using block here; CloseRepository with reset ends the repository instead.
            Debugger debugger = new Debugger();
            ManualResetEventSlim logged = new ManualResetEventSlim();

            debugger.Logged += delegate { logged.Set(); };
            debugger.InitRepository();
            debugger.Log(ImportanceType.Warning, "current text");
            Assert.True(logged.Wait(5000));

            // The summary lists each older file under its name and the current file under
            // "(current):", then counts both: one old file plus the current file gives 2.
            string summary = debugger.CreateRepositorySummary();

            Assert.Contains("ns_older.log:" + Environment.NewLine + "older text", summary);
            Assert.Contains("(current):", summary);
            Assert.Contains("(W) > current text", summary);
            Assert.Contains("Total log-files: 2", summary);

            // With reset set to true, every log file is deleted, including the current one.
            debugger.CloseRepository(reset: true);
            Assert.Empty(Directory.GetFiles(m_LogFolder, "ns_*.log"));
        }

        [Fact]
        public void CloseRepositoryEndsWhileALoggedHandlerLogs() {
            Debugger debugger = new Debugger();
            ManualResetEventSlim closing = new ManualResetEventSlim();

            // On the "first" record, the handler blocks until the closer thread has started and
            // then waits 200 ms. That lets CloseRepository get under way before the handler logs
            // again from inside the event.
            debugger.Logged += delegate(object sender, LogEventArgs args) {
                if (args.FormattedRecord.Contains("first")) {
                    closing.Wait(5000);
                    Thread.Sleep(200);
                    debugger.Log(ImportanceType.Info, "from the handler");
                }
            };
            debugger.InitRepository();
            debugger.Log(ImportanceType.Info, "first");

            Thread closer = new Thread(delegate() {
                closing.Set();
                debugger.CloseRepository();
            });
            // If CloseRepository never returns, the closer is a background thread, so it cannot
            // keep the test process alive.
            closer.IsBackground = true;
            closer.Start();
            // The test passes only if closing finishes within five seconds while a handler is
            // still logging.
            Assert.True(closer.Join(5000));
        }

        [Fact]
        public void QueueStopsWhenInterruptedWhileItWaitsForItsLockAfterACommand() {
            CmdQueue queue = new CmdQueue();
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Reflection reaches the queue's private lock object, its own performer thread and its
            // Run loop.
            object syncRoot = typeof(CmdQueue).GetField("m_SyncRoot", flags).GetValue(queue);
            Thread ownPerformer = (Thread) typeof(CmdQueue).GetField("m_Performer", flags).GetValue(queue);
            ManualResetEventSlim running = new ManualResetEventSlim();
            ManualResetEventSlim release = new ManualResetEventSlim();
            Exception crash = null;
            // The performer's loop runs on a thread of the test's, so that its exception is seen
            // here: the test host hides exceptions unhandled on other threads.
            Thread performer = new Thread(delegate() {
                try {
                    typeof(CmdQueue).GetMethod("Run", flags).Invoke(queue, null);
                } catch (TargetInvocationException exc) {
                    crash = exc.InnerException;
                }
            });

            // Dispose ends the queue's own performer, which the Join then confirms. After that,
            // the only thread running Run is the test's thread.
            queue.Dispose();
            Assert.True(ownPerformer.Join(5000));
            performer.Start();
            // The command signals that it is running and then blocks until it is released.
            queue.Enqueue(delegate {
                running.Set();
                release.Wait();
            });
            Assert.True(running.Wait(5000));
            // The command is released while the test holds the queue's lock, so the loop has to
            // wait for that lock once the command returns. The 200 ms sleep lets it reach that
            // wait before Interrupt hits it.
            lock (syncRoot) {
                release.Set();
                Thread.Sleep(200);
                performer.Interrupt();
            }
            Assert.True(performer.Join(5000));
            // The loop must end within five seconds without throwing out of Run.
            Assert.Null(crash);
        }

        [Fact]
        public void LangReadsItsStringsFromTheResources() {
            Assert.Equal("Do you wish to update %NETSPOT_PRODUCT_NAME% from {0} to {1}?", Lang.MW_DEPLOY_QUESTION);
        }


        /// <summary>
        /// SetLength gives the file its size without writing data. Both the creation time and the
        /// last-write time are set to the same date, so the file has that age whichever of the two
        /// times is read.
        /// </summary>
        private void WriteOldLog(string name, long size, int daysAgo) {
            string path = Path.Combine(m_LogFolder, name);
            DateTime time = DateTime.Now.AddDays(-daysAgo);

            using (FileStream stream = File.Create(path)) {
                stream.SetLength(size);
            }
            File.SetCreationTime(path, time);
            File.SetLastWriteTime(path, time);
        }
    }
}

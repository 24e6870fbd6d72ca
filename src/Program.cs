/*
 * Runs the installer as a console state machine. Run builds a Deployer over the configuration
 * settings and blocks on RunAsync, which loops over m_State and offers each state's buttons until
 * the user exits, launches the application, or input ends. Prepare and Deploy go through
 * RunOperationAsync, which reads console lines in the background so Cancel and Exit can be typed
 * while they run. The Deployer's Started event switches to the operation state, and its progress
 * events print the download status. All input goes through one shared pending read, m_PendingLine,
 * so a line read in the background but not yet used is the next one TakeLine returns.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Deployment.Application;
using System.Threading.Tasks;
using NetSpot.Deployment.Diagnostics;
using NetSpot.Deployment.Localization;
using NetSpot.Deployment.Models;
using NetSpot.Deployment.ViewModels.Main;


namespace NetSpot.Deployment {
    /// <summary>
    /// Starts the installer and shows its main screen on the console.
    /// </summary>
    internal sealed class Program {
        private Debugger m_Debugger;
        private IDeployer m_Deployer;
        /// <summary>
        /// Changed only through SetState, which also logs the change and prints that state's text.
        /// </summary>
        private MainViewState m_State;
        /// <summary>
        /// The state that the running operation shows once it has started.
        /// </summary>
        private MainViewState m_OperationState;
        /// <summary>
        /// The line being read; a line read while an operation runs that is neither Cancel nor Exit
        /// stays here for the state that follows.
        /// </summary>
        private Task<string> m_PendingLine;


        private Program(Debugger debugger) {
            m_Debugger = debugger;
        }


        /// <summary>
        /// The exit code is 0 after a normal end and 1 when an exception escaped Run.
        /// </summary>
        private static int Main() {
            return (Run(ConfigurationManager.AppSettings));
        }
        /// <summary>
        /// Opens the log repository, creates the installer's classes over the settings, shows the
        /// main screen until the user leaves and closes the repository.
        /// </summary>
        internal static int Run(NameValueCollection settings) {
            Debugger debugger = new Debugger();
            Program program = new Program(debugger);


            // Called before the try, so if opening the repository throws, the finally block does
            // not try to close it.
            debugger.InitRepository();
            try {
                debugger.Log(ImportanceType.Info, "Installer {0} started.", Deployer.GetInstallerVersion());
                // A missing or malformed OperationTimeout makes TimeSpan.Parse throw inside the
                // try, and Run returns 1.
                program.m_Deployer = new Deployer(new AppDeploymentComponent(TimeSpan.Parse(settings["OperationTimeout"])), new ErrorReporter(), debugger, settings, program.ShowReportForm);
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the catch logs and prints its own message.
                program.RunAsync().GetAwaiter().GetResult();

                return (0);
            } catch (Exception exc) {
                debugger.Log(ImportanceType.Fatal, exc, "The installer failed.");
                Console.WriteLine(exc.Message);

                return (1);
            } finally {
                debugger.Log(ImportanceType.Info, "Installer ended.");
                debugger.CloseRepository();
            }
        }
        /// <summary>
        /// Returns true when the line is the button's text, in any case.
        /// </summary>
        internal static bool IsButton(string line, string button) {
            // Example: the line " yes " matches the button "Yes", while a null line matches
            // nothing.
            return (line != null && string.Equals(line.Trim(), button, StringComparison.CurrentCultureIgnoreCase));
        }


        private async Task RunAsync() {
            // Started is raised synchronously while the operation is being called, so
            // RunOperationAsync must set m_OperationState before calling it.
            m_Deployer.Started += delegate { SetState(m_OperationState); };
            m_Deployer.ProgressChanged += OnProgressChanged;
            SetState(MainViewState.Empty);

            while (true) {
                string button;


                switch (m_State) {
                    case MainViewState.Empty:
                        // Exit, or quitting during Prepare, ends the loop; a failed Prepare
                        // returns true in state Aborted, so the next pass takes the default
                        // branch.
                        if (Choose(Lang.MW_PREPARE_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT) == Lang.MW_EXIT_BUTTON_TEXT
                            || !await RunOperationAsync(MainViewState.Preparation, m_Deployer.PrepareAsync, MainViewState.Confirmation)) {
                            return;
                        }
                        break;
                    case MainViewState.Confirmation:
                        if (Choose(Lang.MW_DEPLOY_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT) == Lang.MW_EXIT_BUTTON_TEXT
                            || !await RunOperationAsync(MainViewState.Deployment, m_Deployer.DeployAsync, MainViewState.Succeed)) {
                            return;
                        }
                        break;
                    case MainViewState.Succeed:
                        if (Choose(Lang.MW_LAUNCH_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT) == Lang.MW_LAUNCH_BUTTON_TEXT) {
                            m_Deployer.Launch();
                        }
                        return;
                    default:
                        // Reached in Aborted. Report is offered only while CanReport holds; once
                        // the same failure has been sent, only Exit is left.
                        button = m_Deployer.CanReport ? Choose(Lang.MW_REPORT_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT) : Choose(Lang.MW_EXIT_BUTTON_TEXT);
                        if (button == Lang.MW_EXIT_BUTTON_TEXT) {
                            return;
                        }
                        // ReportAsync throws if CanReport no longer holds; Choose has just checked
                        // it.
                        await m_Deployer.ReportAsync();
                        break;
                }
            }
        }
        /// <summary>
        /// Runs an operation, reading Cancel and Exit while it runs, and moves to the next state or to
        /// Aborted; returns false when the user chose to quit.
        /// </summary>
        private async Task<bool> RunOperationAsync(MainViewState operationState, Func<Task<AppDeploymentComponentErrorCode>> operation, MainViewState nextState) {
            Task<AppDeploymentComponentErrorCode> task;
            AppDeploymentComponentErrorCode code;
            bool isQuitting = false;


            m_OperationState = operationState;
            task = operation();
            while (!task.IsCompleted) {
                Task<string> line = ReadLineAsync();

                // If the operation wins, the unfinished read stays in m_PendingLine and becomes
                // the next answer for Choose.
                if (await Task.WhenAny(task, line) != line) {
                    break;
                }
                if (IsButton(line.Result, Lang.MW_CANCEL_BUTTON_TEXT) || IsButton(line.Result, Lang.MW_EXIT_BUTTON_TEXT)) {
                    // The line has already been read, so TakeLine returns it at once and clears
                    // the pending read, letting the prompt read fresh lines.
                    bool isExit = IsButton(TakeLine(), Lang.MW_EXIT_BUTTON_TEXT);

                    if (new ConsolePrompt(TakeLine).Ask(isExit ? Lang.PMT_CAPTION_CANCEL_AND_QUIT : Lang.PMT_CAPTION_CANCEL,
                            isExit ? Lang.PMT_CANCEL_OPERATION_AND_QUIT_INSTALLER : Lang.PMT_CANCEL_OPERATION).IsConfirmed) {
                        m_Deployer.Cancel();
                        // After a confirmed cancel the loop keeps waiting; the operation then ends
                        // with Cancel and the state becomes Aborted.
                        isQuitting = isExit;
                    }
                } else {
                    // The typed line stays pending while the operation finishes, so it becomes the
                    // first answer in the following state.
                    await task;
                }
            }

            // Example: a confirmed Exit gives the code Cancel, so the state becomes Aborted, the
            // cancel text is printed and false is returned.
            code = await task;
            if (code == AppDeploymentComponentErrorCode.None) {
                SetState(nextState);
            } else {
                SetState(MainViewState.Aborted);
                Print(Deployer.GetErrorText(code));
            }

            return (!isQuitting);
        }
        private void SetState(MainViewState state) {
            m_State = state;
            m_Debugger.Log(ImportanceType.Info, "State: {0}.", state);

            // Empty, Succeed and Aborted print nothing here; Choose prints their buttons.
            switch (state) {
                case MainViewState.Preparation:
                    Print(Lang.MW_DOWNLOADING_DEPLOYMENT_INFO);
                    PrintButtons(Lang.MW_CANCEL_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT);
                    break;
                case MainViewState.Deployment:
                    PrintButtons(Lang.MW_CANCEL_BUTTON_TEXT, Lang.MW_EXIT_BUTTON_TEXT);
                    break;
                case MainViewState.Confirmation:
                    // The product placeholder is replaced first; then {0} takes the installer
                    // version and {1} the available version.
                    Print(string.Format(Lang.MW_DEPLOY_QUESTION.Replace("%NETSPOT_PRODUCT_NAME%", Lang.MW_PRODUCT_NAME),
                        FormatVersion(Deployer.GetInstallerVersion()), FormatVersion(m_Deployer.AvailableVersion)));
                    break;
            }
        }
        private void OnProgressChanged(object sender, DownloadProgressChangedEventArgs args) {
            if (args.State == DeploymentProgressState.DownloadingApplicationFiles) {
                Print(Lang.MW_DOWNLOADING_FILES_PATTERN.Replace("%NETSPOT_KBS%", FormatKilobytes(args.BytesCompleted))
                    .Replace("%NETSPOT_KBT%", FormatKilobytes(args.BytesTotal)).Replace("%NETSPOT_PERCENT%", args.ProgressPercentage + "%"));
            } else if (args.State == DeploymentProgressState.DownloadingApplicationInformation) {
                Print(Lang.MW_DOWNLOADING_APPLICATION_INFO);
            } else {
                Print(Lang.MW_DOWNLOADING_DEPLOYMENT_INFO);
            }
        }
        /// <summary>
        /// The report form: asks for the email and the description, then whether to send.
        /// </summary>
        private IPrompt ShowReportForm(IErrorReport report) {
            Console.Write("Email: ");
            // End of input is stored as an empty string.
            report.Email = TakeLine() ?? string.Empty;
            Console.Write("Description: ");
            report.Description = TakeLine() ?? string.Empty;

            return (new ConsolePrompt(TakeLine).Ask(Lang.MW_REPORT_BUTTON_TEXT, "Send the report?"));
        }
        /// <summary>
        /// Shows the buttons and reads lines until one names a button; the end of input is Exit.
        /// </summary>
        private string Choose(params string[] buttons) {
            while (true) {
                string line;


                PrintButtons(buttons);
                line = TakeLine();
                if (line == null) {
                    return (Lang.MW_EXIT_BUTTON_TEXT);
                }
                foreach (string button in buttons) {
                    if (IsButton(line, button)) {
                        return (button);
                    }
                }
            }
        }
        private Task<string> ReadLineAsync() {
            // Only one console read runs at a time; a read started in the background stays here
            // until TakeLine uses it.
            if (m_PendingLine == null) {
                m_PendingLine = Task.Run(() => Console.In.ReadLine());
            }

            return (m_PendingLine);
        }
        private string TakeLine() {
            // Blocks until a line arrives or input ends, in which case it returns null.
            string line = ReadLineAsync().Result;


            m_PendingLine = null;

            return (line);
        }
        /// <summary>
        /// Writes a text of Lang, whose "\n" marks a line break.
        /// </summary>
        private static void Print(string text) {
            // Texts hold a literal backslash and n, which is replaced by a real line break.
            Console.WriteLine(text.Replace("\\n", Environment.NewLine));
        }
        private static void PrintButtons(params string[] buttons) {
            Console.WriteLine("[" + string.Join("] [", buttons) + "]");
        }
        private static string FormatVersion(Version version) {
            return (string.Format(Lang.MW_VERSION_PATTERN, version.Major, version.Minor, version.Build, version.Revision));
        }
        private static string FormatKilobytes(long bytes) {
            // Example: 1536 bytes gives 1.50 followed by MW_KB; the decimal separator follows the
            // current culture.
            return (string.Format("{0:0.00} {1}", bytes / 1024.0, Lang.MW_KB));
        }
    }
}

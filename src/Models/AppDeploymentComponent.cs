/*
 * Installs a ClickOnce application through InPlaceHostingManager in ordered steps: PrepareAsync
 * reads the manifest and records the available version, DeployAsync downloads the files, and
 * Launch runs the result. Each public operation first passes Begin, which allows one operation at
 * a time and checks the state. It then runs inside RunAsync, which turns exceptions into error
 * codes and clears the busy flag. WaitAsync bridges each event-based host call to a task: it
 * creates a fresh m_Completion, which OnHostCompleted resolves, and it bounds the wait by the
 * timeout. Cancel sets a flag that WaitAsync reads and also cancels the host.
 */
using System;
using System.ComponentModel;
using System.Deployment.Application;
using System.Threading.Tasks;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Выполняет операции с ClickOnce-приложением через <see cref="InPlaceHostingManager"/>.
    /// </summary>
    public sealed class AppDeploymentComponent : IAppDeploymentComponent {
        /// <summary>
        /// Guards m_IsBusy, the writes of m_IsCanceled and the swap of m_Host, so Begin, Cancel and
        /// the end of RunAsync see each other's changes.
        /// </summary>
        private object m_SyncRoot;
        /// <summary>
        /// Bounds each single wait in WaitAsync, not the whole operation; building the host in
        /// PrepareCoreAsync is not counted.
        /// </summary>
        private TimeSpan m_Timeout;
        /// <summary>
        /// Null until the first Prepare creates a host, and replaced by each later Prepare; Deploy,
        /// Launch and Cancel all act on the latest host.
        /// </summary>
        private InPlaceHostingManager m_Host;
        /// <summary>
        /// Replaced at the start of every WaitAsync and resolved by OnHostCompleted;
        /// PrepareCoreAsync reads the manifest result from it after the wait.
        /// </summary>
        private TaskCompletionSource<AsyncCompletedEventArgs> m_Completion;
        private volatile AppDeploymentComponentState m_State;
        private Version m_AvailableVersion;
        /// <summary>
        /// True from Begin until the finally block of RunAsync, and only changed under m_SyncRoot.
        /// </summary>
        private bool m_IsBusy;
        /// <summary>
        /// Cleared by Begin and set by Cancel; WaitAsync checks it both before starting the host
        /// call and after it completes, so a cancel that arrives between or after host calls still
        /// yields Cancel.
        /// </summary>
        private volatile bool m_IsCanceled;


        #region Событие: ProgressChanged
        /// <see cref="IAppDeploymentComponent.ProgressChanged"/>
        public event EventHandler<DownloadProgressChangedEventArgs> ProgressChanged;
        #endregion
        #region Свойство: State
        /// <see cref="IAppDeploymentComponent.State"/>
        public AppDeploymentComponentState State {
            get { return (m_State); }
        }
        #endregion
        #region Свойство: AvailableVersion
        /// <see cref="IAppDeploymentComponent.AvailableVersion"/>
        public Version AvailableVersion {
            get { return (m_AvailableVersion); }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр с указанным таймаутом операций (OperationTimeout из конфига).
        /// </summary>
        /// <param name="timeout">Максимальное время ожидания Prepare или Deploy.</param>
        public AppDeploymentComponent(TimeSpan timeout) {
            m_SyncRoot = new object();
            m_Timeout = timeout;
            m_State = AppDeploymentComponentState.Initialized;
        }
        #endregion


        #region Метод: PrepareAsync
        /// <see cref="IAppDeploymentComponent.PrepareAsync"/>
        public Task<IAppDeploymentComponentResult> PrepareAsync(Uri uri) {
            if (uri == null) {
                throw (new ArgumentNullException("uri", "The parameter value is null."));
            }
            // Prepare is refused once the application is Deployed, so a deployed host is never
            // replaced; from Initialized or Prepared it may be repeated.
            Begin(m_State != AppDeploymentComponentState.Deployed);

            // Exceptions that escape PrepareCoreAsync, such as those from
            // AssertApplicationRequirements, are mapped with DownloadManifestFail as the download
            // code.
            return (RunAsync(() => PrepareCoreAsync(uri), AppDeploymentComponentErrorCode.DownloadManifestFail));
        }
        #endregion
        #region Метод: DeployAsync
        /// <see cref="IAppDeploymentComponent.DeployAsync"/>
        public Task<IAppDeploymentComponentResult> DeployAsync() {
            // A Prepare that fails after creating its host leaves the state Initialized, so Deploy
            // is refused until a Prepare succeeds.
            Begin(m_State == AppDeploymentComponentState.Prepared);

            return (RunAsync(DeployCoreAsync, AppDeploymentComponentErrorCode.DownloadFilesFail));
        }
        #endregion
        #region Метод: Cancel
        /// <see cref="IAppDeploymentComponent.Cancel"/>
        public void Cancel() {
            lock (m_SyncRoot) {
                // Outside an operation Cancel does nothing; even if it set the flag, Begin would
                // clear it.
                if (m_IsBusy) {
                    m_IsCanceled = true;
                    if (m_Host != null) {
                        m_Host.CancelAsync();
                    }
                }
            }
        }
        #endregion
        #region Метод: Launch
        /// <see cref="IAppDeploymentComponent.Launch"/>
        public void Launch(params string[] args) {
            if (m_State != AppDeploymentComponentState.Deployed) {
                throw (new InvalidOperationException("The application has not been deployed."));
            }

            m_Host.Execute();
        }
        #endregion


        #region Вспомогательные методы
        /// <summary>
        /// Отмечает начало операции; бросает <see cref="InvalidOperationException"/>, если операция уже идет или недопустима.
        /// </summary>
        private void Begin(bool isAllowed) {
            lock (m_SyncRoot) {
                // The same exception covers both an operation already running and a call that the
                // current state does not allow.
                if (m_IsBusy || !isAllowed) {
                    throw (new InvalidOperationException("The operation is running or is not needed in state " + m_State + "."));
                }

                m_IsBusy = true;
                m_IsCanceled = false;
            }
        }
        /// <summary>
        /// Выполняет операцию, сопоставляя ее исключения кодам ошибок, и по окончании снимает признак занятости.
        /// </summary>
        /// <param name="operation">Операция.</param>
        /// <param name="downloadFail">Код ошибки скачивания для этой операции.</param>
        private async Task<IAppDeploymentComponentResult> RunAsync(Func<Task<IAppDeploymentComponentResult>> operation, AppDeploymentComponentErrorCode downloadFail) {
            try {
                // The operation is invoked inside the try, so exceptions it throws synchronously
                // are mapped to a result as well.
                return (await operation());
            } catch (Exception exc) {
                return (new AppDeploymentComponentResult(GetErrorCode(exc, downloadFail), exc));
            } finally {
                // Clearing the flag here runs on success, on failure and on mapped exceptions
                // alike; Begin set it before RunAsync started, so there is no moment when the
                // component looks idle mid-operation.
                lock (m_SyncRoot) {
                    m_IsBusy = false;
                }
            }
        }
        private async Task<IAppDeploymentComponentResult> PrepareCoreAsync(Uri uri) {
            InPlaceHostingManager host;
            IAppDeploymentComponentResult result;


            try {
                // Constructor failures become results at once; an empty relative URI, for example,
                // raises ArgumentException and gives UriFormat.
                host = new InPlaceHostingManager(uri, false);
            } catch (PlatformNotSupportedException exc) {
                return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.PlatformObsolete, exc));
            } catch (ArgumentException exc) {
                return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.UriFormat, exc));
            }
            // One handler serves both completion events, because only one host call is awaited at
            // a time through m_Completion.
            host.GetManifestCompleted += OnHostCompleted;
            host.DownloadApplicationCompleted += OnHostCompleted;
            host.DownloadProgressChanged += OnHostProgressChanged;
            // Publishing the host under the lock lets Cancel reach it. Resetting to Initialized
            // keeps a Prepared state left by an earlier host from allowing Deploy while this host
            // is unprepared.
            lock (m_SyncRoot) {
                m_Host = host;
                m_State = AppDeploymentComponentState.Initialized;
            }

            result = await WaitAsync(host.GetManifestAsync, AppDeploymentComponentErrorCode.DownloadManifestFail);
            if (result.ErrorCode == AppDeploymentComponentErrorCode.None) {
                // Unmet requirements throw here and reach RunAsync; a TrustNotGrantedException,
                // for example, becomes AccessDenied.
                host.AssertApplicationRequirements(true);

                // The cast holds because this source was resolved by the GetManifestCompleted
                // event of this same call.
                m_AvailableVersion = ((GetManifestCompletedEventArgs) m_Completion.Task.Result).Version;
                m_State = AppDeploymentComponentState.Prepared;
            }

            return (result);
        }
        private async Task<IAppDeploymentComponentResult> DeployCoreAsync() {
            // Downloads through the host kept by the last successful Prepare.
            IAppDeploymentComponentResult result = await WaitAsync(m_Host.DownloadApplicationAsync, AppDeploymentComponentErrorCode.DownloadFilesFail);


            if (result.ErrorCode == AppDeploymentComponentErrorCode.None) {
                m_State = AppDeploymentComponentState.Deployed;
            }

            return (result);
        }
        /// <summary>
        /// Запускает асинхронную операцию хоста и ждет ее завершения не дольше таймаута; по таймауту хост отменяется.
        /// </summary>
        /// <param name="start">Метод хоста, запускающий операцию.</param>
        /// <param name="downloadFail">Код ошибки скачивания для этой операции.</param>
        private async Task<IAppDeploymentComponentResult> WaitAsync(Action start, AppDeploymentComponentErrorCode downloadFail) {
            AsyncCompletedEventArgs args;


            // A fresh source is created before the cancel check, so a result left over from an
            // earlier call is never read.
            m_Completion = new TaskCompletionSource<AsyncCompletedEventArgs>();
            if (m_IsCanceled) {
                return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.Cancel));
            }
            start();
            // Example: with a five-minute timeout and no completion event, the delay wins, the
            // host is cancelled and DownloadOperationTimeout is returned without waiting for the
            // host.
            if (await Task.WhenAny(m_Completion.Task, Task.Delay(m_Timeout)) != m_Completion.Task) {
                m_Host.CancelAsync();

                return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.DownloadOperationTimeout));
            }

            args = m_Completion.Task.Result;
            // The flag is checked as well, so a cancel confirmed after the host finished still
            // reports Cancel even when the host succeeded.
            if (args.Cancelled || m_IsCanceled) {
                return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.Cancel));
            }
            if (args.Error != null) {
                return (new AppDeploymentComponentResult(GetErrorCode(args.Error, downloadFail), args.Error));
            }

            return (new AppDeploymentComponentResult(AppDeploymentComponentErrorCode.None));
        }
        /// <summary>
        /// Сопоставляет исключение хоста коду ошибки.
        /// </summary>
        private static AppDeploymentComponentErrorCode GetErrorCode(Exception exception, AppDeploymentComponentErrorCode downloadFail) {
            AppDeploymentComponentErrorCode result;


            // Example: a DeploymentDownloadException maps to DownloadFilesFail during Deploy and
            // to DownloadManifestFail during Prepare; any type not listed maps to Unknown.
            if (exception is DeploymentDownloadException) {
                result = downloadFail;
            } else if (exception is InvalidDeploymentException) {
                result = AppDeploymentComponentErrorCode.VerificationFail;
            } else if (exception is DependentPlatformMissingException || exception is PlatformNotSupportedException) {
                result = AppDeploymentComponentErrorCode.PlatformObsolete;
            } else if (exception is TrustNotGrantedException || exception is UnauthorizedAccessException) {
                result = AppDeploymentComponentErrorCode.AccessDenied;
            } else {
                result = AppDeploymentComponentErrorCode.Unknown;
            }

            return (result);
        }
        private void OnHostCompleted(object sender, AsyncCompletedEventArgs args) {
            // A host left behind by a later Prepare does not end the current operation.
            if (sender == m_Host) {
                // TrySetResult tolerates an event arriving for a source that is already resolved.
                m_Completion.TrySetResult(args);
            }
        }
        private void OnHostProgressChanged(object sender, DownloadProgressChangedEventArgs args) {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate.
            EventHandler<DownloadProgressChangedEventArgs> handler = ProgressChanged;


            if (handler != null) {
                handler(this, args);
            }
        }
        #endregion
    }
}

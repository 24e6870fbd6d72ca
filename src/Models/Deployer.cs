using System;
using System.Collections.Specialized;
using System.Deployment.Application;
using System.Linq;
using System.Threading.Tasks;
using NetSpot.Deployment.Diagnostics;
using NetSpot.Deployment.Localization;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Выполняет Prepare и Deploy через компонент установки, журналирует их и отправляет репорты об ошибках.
    /// </summary>
    internal sealed class Deployer : IDeployer {
        private IAppDeploymentComponent m_Component;
        private IErrorReporter m_Reporter;
        private Debugger m_Debugger;
        private NameValueCollection m_Settings;
        private Func<IErrorReport, IPrompt> m_ReportForm;
        private volatile IAppDeploymentComponentResult m_LastResult;


        #region Событие: Started
        /// <see cref="IDeployer.Started"/>
        public event EventHandler Started;
        #endregion
        #region Событие: ProgressChanged
        /// <see cref="IDeployer.ProgressChanged"/>
        public event EventHandler<DownloadProgressChangedEventArgs> ProgressChanged {
            add { m_Component.ProgressChanged += value; }
            remove { m_Component.ProgressChanged -= value; }
        }
        #endregion
        #region Свойство: State
        /// <see cref="IDeployer.State"/>
        public AppDeploymentComponentState State {
            get { return (m_Component.State); }
        }
        #endregion
        #region Свойство: AvailableVersion
        /// <see cref="IDeployer.AvailableVersion"/>
        public Version AvailableVersion {
            get { return (m_Component.AvailableVersion); }
        }
        #endregion
        #region Свойство: CanReport
        /// <summary>
        /// Возвращает true, если задан адрес репортов, последняя операция завершилась ошибкой (не отменой) и репорт о ней еще не отправлен.
        /// </summary>
        public bool CanReport {
            get {
                IAppDeploymentComponentResult result = m_LastResult;


                return (!string.IsNullOrEmpty(m_Settings["ReportUri"]) && result != null
                    && result.ErrorCode != AppDeploymentComponentErrorCode.None && result.ErrorCode != AppDeploymentComponentErrorCode.Cancel
                    && !m_Reporter.IsAlreadyReported(CreateReport(result)));
            }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр.
        /// </summary>
        /// <param name="component">Компонент установки.</param>
        /// <param name="reporter">Отправитель репортов.</param>
        /// <param name="debugger">Журнал.</param>
        /// <param name="settings">Настройки: DeploymentUri, ReportUri, ReportTimeout.</param>
        /// <param name="reportForm">Форма репорта: заполняет почту и описание и возвращает подтверждение отправки.</param>
        public Deployer(IAppDeploymentComponent component, IErrorReporter reporter, Debugger debugger, NameValueCollection settings, Func<IErrorReport, IPrompt> reportForm) {
            m_Component = component;
            m_Reporter = reporter;
            m_Debugger = debugger;
            m_Settings = settings;
            m_ReportForm = reportForm;
        }
        #endregion


        #region Метод: PrepareAsync
        /// <see cref="IDeployer.PrepareAsync"/>
        public Task<AppDeploymentComponentErrorCode> PrepareAsync() {
            Uri uri;


            // An address that is not a URI reaches the component as an empty relative one, which it refuses as UriFormat.
            if (!Uri.TryCreate(m_Settings["DeploymentUri"], UriKind.RelativeOrAbsolute, out uri)) {
                uri = new Uri(string.Empty, UriKind.Relative);
            }

            return (RunAsync("Prepare " + uri, m_Component.PrepareAsync(uri)));
        }
        #endregion
        #region Метод: DeployAsync
        /// <see cref="IDeployer.DeployAsync"/>
        public Task<AppDeploymentComponentErrorCode> DeployAsync() {
            return (RunAsync("Deploy " + m_Component.AvailableVersion, m_Component.DeployAsync()));
        }
        #endregion
        #region Метод: Cancel
        /// <see cref="IDeployer.Cancel"/>
        public void Cancel() {
            m_Debugger.Log(ImportanceType.Info, "Cancel requested.");
            m_Component.Cancel();
        }
        #endregion
        #region Метод: Launch
        /// <see cref="IDeployer.Launch"/>
        public void Launch() {
            m_Debugger.Log(ImportanceType.Info, "Launch {0}.", m_Component.AvailableVersion);
            m_Component.Launch();
        }
        #endregion
        #region Метод: ReportAsync
        /// <summary>
        /// Заполняет репорт о последней ошибке, открывает форму репорта и, если пользователь подтвердил, отправляет репорт.
        /// </summary>
        /// <exception cref="InvalidOperationException">Репорт недоступен (<see cref="CanReport"/> — false).</exception>
        public async Task ReportAsync() {
            IAppDeploymentComponentResult result = m_LastResult;
            IErrorReport report;
            bool isSent;


            if (!CanReport) {
                throw (new InvalidOperationException("There is no failure to report."));
            }

            report = CreateReport(result);
            report.Version = GetInstallerVersion().ToString();
            report.Preferences = string.Join(Environment.NewLine, m_Settings.AllKeys.Select(o => o + "=" + m_Settings[o]));
            report.Shell = string.Format("State: {0}; AvailableVersion: {1}; LastError: {2}", State, AvailableVersion, result.ErrorCode);
            report.Log = m_Debugger.CreateRepositorySummary();
            report.SystemInfo = string.Format("OS: {0}; Processors: {1}; Runtime: {2}", Environment.OSVersion, Environment.ProcessorCount, Environment.Version);

            if (!m_ReportForm(report).IsConfirmed) {
                m_Debugger.Log(ImportanceType.Info, "Report declined.");

                return;
            }
            isSent = await m_Reporter.ReportAsync(new Uri(m_Settings["ReportUri"]), report, TimeSpan.Parse(m_Settings["ReportTimeout"]));
            m_Debugger.Log(isSent ? ImportanceType.Info : ImportanceType.Warning, "Report of {0} sent: {1}.", result.ErrorCode, isSent);
        }
        #endregion


        #region Метод: GetErrorText
        /// <summary>
        /// Возвращает текст ошибки из <see cref="Lang"/> для кода ошибки; для <see cref="AppDeploymentComponentErrorCode.None"/> — пустую строку.
        /// </summary>
        public static string GetErrorText(AppDeploymentComponentErrorCode code) {
            switch (code) {
                case AppDeploymentComponentErrorCode.None: return (string.Empty);
                case AppDeploymentComponentErrorCode.Cancel: return (Lang.E_CANCEL);
                case AppDeploymentComponentErrorCode.PlatformObsolete: return (Lang.E_PLATFORM_OBSOLETE);
                case AppDeploymentComponentErrorCode.VerificationFail: return (Lang.E_VERIFICATION_FAIL);
                case AppDeploymentComponentErrorCode.UriFormat: return (Lang.E_URI_FORMAT);
                case AppDeploymentComponentErrorCode.UriMismatch: return (Lang.E_URI_MISMATCH);
                case AppDeploymentComponentErrorCode.DownloadManifestFail: return (Lang.E_DOWNLOAD_MANIFEST_FAIL);
                case AppDeploymentComponentErrorCode.DownloadFilesFail: return (Lang.E_DOWNLOAD_FILES_FAIL);
                case AppDeploymentComponentErrorCode.DownloadOperationTimeout: return (Lang.E_DOWNLOAD_OPERATION_TIMEOUT);
                case AppDeploymentComponentErrorCode.AccessDenied: return (Lang.E_ACCESS_DENIED);
                default: return (Lang.E_UNKNOWN);
            }
        }
        #endregion
        #region Метод: GetInstallerVersion
        /// <summary>
        /// Возвращает версию установщика.
        /// </summary>
        public static Version GetInstallerVersion() {
            return (typeof(Deployer).Assembly.GetName().Version);
        }
        #endregion


        #region Вспомогательные методы
        /// <summary>
        /// Журналирует начало операции, генерирует <see cref="Started"/>, ждет результат и сохраняет его.
        /// </summary>
        private async Task<AppDeploymentComponentErrorCode> RunAsync(string operation, Task<IAppDeploymentComponentResult> task) {
            IAppDeploymentComponentResult result;
            EventHandler handler = Started;


            m_Debugger.Log(ImportanceType.Info, "{0} started.", operation);
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }

            result = await task;
            m_LastResult = result;
            if (result.Exception != null) {
                m_Debugger.Log(ImportanceType.Error, result.Exception, "{0} ended: {1}.", operation, result.ErrorCode);
            } else {
                m_Debugger.Log(ImportanceType.Info, "{0} ended: {1}.", operation, result.ErrorCode);
            }

            return (result.ErrorCode);
        }
        /// <summary>
        /// Создает репорт о результате: Crash, если ошибка пришла с исключением, иначе Feedback; Error — текст кода и исключение.
        /// </summary>
        private IErrorReport CreateReport(IAppDeploymentComponentResult result) {
            IErrorReport report = m_Reporter.CreateReport(result.Exception != null ? ErrorReportType.Crash : ErrorReportType.Feedback);


            report.Error = GetErrorText(result.ErrorCode);
            if (result.Exception != null) {
                report.Error += Environment.NewLine + result.Exception;
            }

            return (report);
        }
        #endregion
    }
}

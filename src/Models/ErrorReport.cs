/*
 * Carries one error report: its Type is fixed at construction, while every text field starts as an
 * empty string and is filled through its property before ErrorReporter posts it.
 */
namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Репорт об ошибке; текстовые поля изначально пусты.
    /// </summary>
    public sealed class ErrorReport : IErrorReport {
        /// <summary>
        /// Has no setter, so the type chosen when the report is created stays with it; together
        /// with Error it forms the key ErrorReporter uses to detect an already sent report.
        /// </summary>
        private ErrorReportType m_Type;
        /// <summary>
        /// Deployer writes the error text here, followed by the exception on a new line when there
        /// is one; two reports with equal text and type count as the same failure.
        /// </summary>
        private string m_Error;
        /// <summary>
        /// Filled from the console report form; input that ends early leaves it empty.
        /// </summary>
        private string m_Description;
        /// <summary>
        /// Deployer stores the installer's assembly version here as text.
        /// </summary>
        private string m_Version;
        private string m_Preferences;
        private string m_Shell;
        private string m_Log;
        private string m_SystemInfo;
        private string m_SystemEvents;
        /// <summary>
        /// Also filled from the report form and empty when the user types nothing; it does not take
        /// part in duplicate detection.
        /// </summary>
        private string m_Email;


        #region Свойство: Type
        /// <see cref="IErrorReport.Type"/>
        public ErrorReportType Type {
            get { return (m_Type); }
        }
        #endregion
        #region Свойство: Error
        /// <see cref="IErrorReport.Error"/>
        public string Error {
            get { return (m_Error); }
            set { m_Error = value; }
        }
        #endregion
        #region Свойство: Description
        /// <see cref="IErrorReport.Description"/>
        public string Description {
            get { return (m_Description); }
            set { m_Description = value; }
        }
        #endregion
        #region Свойство: Version
        /// <see cref="IErrorReport.Version"/>
        public string Version {
            get { return (m_Version); }
            set { m_Version = value; }
        }
        #endregion
        #region Свойство: Preferences
        /// <see cref="IErrorReport.Preferences"/>
        public string Preferences {
            get { return (m_Preferences); }
            set { m_Preferences = value; }
        }
        #endregion
        #region Свойство: Shell
        /// <see cref="IErrorReport.Shell"/>
        public string Shell {
            get { return (m_Shell); }
            set { m_Shell = value; }
        }
        #endregion
        #region Свойство: Log
        /// <see cref="IErrorReport.Log"/>
        public string Log {
            get { return (m_Log); }
            set { m_Log = value; }
        }
        #endregion
        #region Свойство: SystemInfo
        /// <see cref="IErrorReport.SystemInfo"/>
        public string SystemInfo {
            get { return (m_SystemInfo); }
            set { m_SystemInfo = value; }
        }
        #endregion
        #region Свойство: SystemEvents
        /// <see cref="IErrorReport.SystemEvents"/>
        public string SystemEvents {
            get { return (m_SystemEvents); }
            set { m_SystemEvents = value; }
        }
        #endregion
        #region Свойство: Email
        /// <see cref="IErrorReport.Email"/>
        public string Email {
            get { return (m_Email); }
            set { m_Email = value; }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр указанного типа с пустыми текстовыми полями.
        /// </summary>
        /// <param name="type">Тип репорта.</param>
        public ErrorReport(ErrorReportType type) {
            m_Type = type;
            // Empty strings instead of null mean that an unset field still gives a value to the
            // posted form and to the duplicate key.
            m_Error = string.Empty;
            m_Description = string.Empty;
            m_Version = string.Empty;
            m_Preferences = string.Empty;
            m_Shell = string.Empty;
            m_Log = string.Empty;
            m_SystemInfo = string.Empty;
            m_SystemEvents = string.Empty;
            m_Email = string.Empty;
        }
        #endregion
    }
}

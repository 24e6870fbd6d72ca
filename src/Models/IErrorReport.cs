using System;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает репорт об ошибке.
    /// </summary>
    public interface IErrorReport {
        #region Свойство: Type
        /// <summary>
        /// Возвращает тип ошибки.
        /// </summary>
        ErrorReportType Type { get; }
        #endregion
        #region Свойство: Error
        /// <summary>
        /// Возвращает или задает тестовое описание ошибки.
        /// </summary>
        string Error { get; set; }
        #endregion
        #region Свойство: Description
        /// <summary>
        /// Возвращает или задает пользовательское описание ошибки.
        /// </summary>
        string Description { get; set; }
        #endregion
        #region Свойство: Version
        /// <summary>
        /// Возвращает или задает версию установщика.
        /// </summary>
        string Version { get; set; }
        #endregion
        #region Свойство: Preferences
        /// <summary>
        /// Возвращает или задает информацию о настройках установщика.
        /// </summary>
        string Preferences { get; set; }
        #endregion
        #region Свойство: Shell
        /// <summary>
        /// Возвращает или задает информацию о состоянии установщика на момент краша.
        /// </summary>
        string Shell { get; set; }
        #endregion
        #region Свойство: Log
        /// <summary>
        /// Возвращает или задает информацию о логе установщика.
        /// </summary>
        string Log { get; set; }
        #endregion
        #region Свойство: SystemInfo
        /// <summary>
        /// Возвращает или задает информацию о системе - серверная система, ядра, память и т.д.
        /// </summary>
        string SystemInfo { get; set; }
        #endregion
        #region Свойство: SystemEvents
        /// <summary>
        /// Возвращает или задает информацию о последних системных событиях.
        /// </summary>
        string SystemEvents { get; set; }
        #endregion
        #region Свойство: Email
        /// <summary>
        /// Возвращает или задает почту отправителя.
        /// </summary>
        string Email { get; set; }
        #endregion
    }
}

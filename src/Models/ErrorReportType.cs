namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает тип репорта.
    /// </summary>
    public enum ErrorReportType {
        #region Константа: Crash
        /// <summary>
        /// Тип ошибки - краш.
        /// </summary>
        Crash,
        #endregion
        #region Константа: Feedback
        /// <summary>
        /// Тип ошибки - ошибка.
        /// </summary>
        Feedback
        #endregion
    }
}

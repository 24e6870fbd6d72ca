using System;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Результат выполнения операции Prepare или Deploy.
    /// </summary>
    public sealed class AppDeploymentComponentResult : IAppDeploymentComponentResult {
        private AppDeploymentComponentErrorCode m_ErrorCode;
        private Exception m_Exception;


        #region Свойство: ErrorCode
        /// <see cref="IAppDeploymentComponentResult.ErrorCode"/>
        public AppDeploymentComponentErrorCode ErrorCode {
            get { return (m_ErrorCode); }
        }
        #endregion
        #region Свойство: Exception
        /// <see cref="IAppDeploymentComponentResult.Exception"/>
        public Exception Exception {
            get { return (m_Exception); }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр с указанными кодом ошибки и исключением.
        /// </summary>
        /// <param name="errorCode">Код ошибки.</param>
        /// <param name="exception">Исключение, связанное с ошибкой, либо null.</param>
        public AppDeploymentComponentResult(AppDeploymentComponentErrorCode errorCode, Exception exception = null) {
            m_ErrorCode = errorCode;
            m_Exception = exception;
        }
        #endregion
    }
}

using System;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает результат выполнения операции Prepare или Deploy.
    /// </summary>
    public interface IAppDeploymentComponentResult {
        #region Свойство: ErrorCode
        /// <summary>
        /// Возвращает код ошибки, произошедшей в процессе.
        /// </summary>
        AppDeploymentComponentErrorCode ErrorCode { get; }
        #endregion
        #region Свойство: Exception
        /// <summary>
        /// Возвращает Exception, связанный с произошедшей ошибкой, если нет ошибки, возвращает null.
        /// </summary>
        Exception Exception { get; }
        #endregion
    }
}

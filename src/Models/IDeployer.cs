using System;
using System.Deployment.Application;
using System.Threading.Tasks;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Предоставляет методы для работы с компонентом установки, а так же открывает дополнительную функциональность.
    /// </summary>
    public interface IDeployer {
        #region Событие: Started
        /// <summary>
        /// Генерируется когда Prepare или Deploy в реальности были выпонены.
        /// </summary>
        event EventHandler Started;
        #endregion
        #region Событие: ProgressChanged
        /// <summary>
        /// Генерируется при изменении прогресса скачивания.
        /// </summary>
        event EventHandler<DownloadProgressChangedEventArgs> ProgressChanged;
        #endregion
        #region Свойство: State
        /// <summary>
        /// Возвращает состояние компонента.
        /// </summary>
        AppDeploymentComponentState State { get; }
        #endregion
        #region Свойство: AvailableVersion
        /// <summary>
        /// Возвращает версию приложения, доступную на сообщенном при <see cref="PrepareAsync"/> источнике данных. При успешном вызове <see cref="PrepareAsync"/>, возвращаемое значение должно быть валидным.
        /// </summary>
        System.Version AvailableVersion { get; }
        #endregion
        #region Свойство: CanReport
        /// <summary>
        /// Возвращает параметр, показывающий доступность формы репорта.
        /// </summary>
        bool CanReport { get; }
        #endregion

        #region Метод: PrepareAsync
        /// <summary>
        /// Выполняет проверку на возможность инсталляции.
        /// </summary>
        /// <returns>Код ошибки.</returns>
        /// <exception cref="System.InvalidOperationException">Метод был вызван параллельно либо в этом нет необходимости (например, когда производится деплой).</exception>
        Task<AppDeploymentComponentErrorCode> PrepareAsync();
        #endregion
        #region Метод: DeployAsync
        /// <summary>
        /// Выполняет инсталляцию приложения.
        /// </summary>
        /// <returns>Код ошибки.</returns>
        /// <exception cref="System.InvalidOperationException">Метод был вызван параллельно либо в этом нет необходимости (например, если ClickOnce-приложение уже загружено).</exception>
        Task<AppDeploymentComponentErrorCode> DeployAsync();
        #endregion
        #region Метод: Cancel
        /// <summary>
        /// Отменяет выполнение <see cref="PrepareAsync"/> или <see cref="DeployAsync"/>. Оказывает влияние на результат операции связанной с <see cref="Task"/> после завершения операции.
        /// </summary>
        void Cancel();
        #endregion
        #region Метод: Launch
        /// <summary>
        /// Запускает ClickOnce-приложение.
        /// </summary>
        void Launch();
        #endregion
        #region Метод: ReportAsync
        /// <summary>
        /// Вставляет переменные в <see cref="Localization.Lang"/> и открывает форму репорта.
        /// </summary>
        Task ReportAsync();
        #endregion
    }
}

using System;
using System.Deployment.Application;
using System.Threading.Tasks;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает компонент для операций с ClickOnce-приложением.
    /// </summary>
    public interface IAppDeploymentComponent {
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
        #region Метод: PrepareAsync
        /// <summary>
        /// Выполняет проверку на возможность инсталляции по указанному URI. Есть таймаут ожидания, указываемый в конфиге.
        /// </summary>
        /// <param name="uri">Адрес, по которому расположен источник с данными ClickOnce-приложения.</param>
        /// <returns>Результат асинхронной возможности (например, при отмене операции).</returns>
        /// <exception cref="System.InvalidOperationException">Метод был вызван параллельно либо в этом нет необходимости (например, когда производится деплой).</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="uri"/> is null.</exception>
        Task<IAppDeploymentComponentResult> PrepareAsync(Uri uri);
        #endregion
        #region Метод: DeployAsync
        /// <summary>
        /// Выполняет инсталляцию приложения. Есть таймаут ожидания, указываемый в конфиге.
        /// </summary>
        /// <returns>Результат асинхронной возможности (например, при отмене операции).</returns>
        /// <exception cref="System.InvalidOperationException">Метод был вызван параллельно либо в этом нет необходимости (например, если ClickOnce-приложение уже загружено).</exception>
        Task<IAppDeploymentComponentResult> DeployAsync();
        #endregion
        #region Метод: Cancel
        /// <summary>
        /// Отменяет выполнение <see cref="PrepareAsync"/> или <see cref="DeployAsync"/>. Оказывает влияние на результат операции связанной с <see cref="System.Threading.Tasks.Task"/> после завершения операции.
        /// </summary>
        void Cancel();
        #endregion
        #region Метод: Launch
        /// <summary>
        /// Запускает ClickOnce-приложение.
        /// </summary>
        /// <param name="args">Параметры командной строки.</param>
        /// <exception cref="System.InvalidOperationException">ClickOnce-приложение еще не было загружено, загружено частично или операция завершена ошибкой.</exception>
        void Launch(params string[] args);
        #endregion
    }
}

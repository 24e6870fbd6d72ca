namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает коды, идентифицирующие ошибки при операциях Prepare и Deploy.
    /// </summary>
    public enum AppDeploymentComponentErrorCode {
        /// <summary>
        /// Операции выполнились успешно.
        /// </summary>
        None = 0,
        /// <summary>
        /// Операция отменена по желанию пользователя.
        /// </summary>
        Cancel = 1,
        /// <summary>
        /// Предпринята попытка вызова метода параллельно.
        /// </summary>
        ParallelCall = 2,
        /// <summary>
        /// Неопознанная ошибка при Prepare или Deploy.
        /// </summary>
        Unknown = 10,
        /// <summary>
        /// Системой не поддерживается ClickOnce.
        /// </summary>
        PlatformObsolete = 11,
        /// <summary>
        /// При верификации данных произошла ошибка.
        /// </summary>
        VerificationFail = 12,
        /// <summary>
        /// При Prepare указанный URI не соответствует формату.
        /// </summary>
        UriFormat = 13,
        /// <summary>
        /// При Deploy URI задаваемый источником не совпадает с URI при Prepare.
        /// </summary>
        UriMismatch = 14,
        /// <summary>
        /// При Prepare произошла ошибка при скачивании файла-манифеста.
        /// </summary>
        DownloadManifestFail = 15,
        /// <summary>
        /// При Prepare произошла ошибка при скачивании файлов.
        /// </summary>
        DownloadFilesFail = 16,
        /// <summary>
        /// Превышено максимально допустимое время ожидания завершения Prepare/Deploy.
        /// </summary>
        DownloadOperationTimeout = 17,
        /// <summary>
        /// Недостаточно прав для локальной инсталляции.
        /// </summary>
        AccessDenied = 18
    }
}

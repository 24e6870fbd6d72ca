namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Описывает компонент состояний для <see cref="IAppDeploymentComponent"/>.
    /// </summary>
    [System.Flags]
    public enum AppDeploymentComponentState {
        /// <summary>
        /// Компонент инициализирован, но не готов к остальным операциям.
        /// </summary>
        Initialized = 0x00,
        /// <summary>
        /// Компонент подготовлен к Deploy.
        /// </summary>
        Prepared    = 0x01,
        /// <summary>
        /// Компонент выполнил операцию Deploy.
        /// </summary>
        Deployed    = 0x03
    }
}

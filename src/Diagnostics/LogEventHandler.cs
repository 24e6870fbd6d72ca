namespace NetSpot.Deployment.Diagnostics {
    /// <summary>
    /// Event callback method.
    /// </summary>
    /// <param name="sender">Объект, вызвавший событие.</param>
    /// <param name="args">Данные для события.</param>
    internal delegate void LogEventHandler(object sender, LogEventArgs args);
}

using System;


namespace NetSpot.Deployment.Diagnostics {
    /// <summary>
    /// Carries the formatted record text to Logged handlers; the text is never null.
    /// </summary>
    internal class LogEventArgs : EventArgs {
        private string m_FormattedRecord;


        /// <summary>
        /// Возвращает форматированную запись лога.
        /// </summary>
        public string FormattedRecord {
            get { return(m_FormattedRecord); }
        }


        /// <summary>
        /// Инициализирует новый экземпляр с указанными свойствами.
        /// </summary>
        /// <param name="formatted">Форматированная запись лога.</param>
        public LogEventArgs(string formatted) {
            if (formatted == null) {
                throw (new ArgumentNullException("formatted", "The parameter value is null."));
            }

            m_FormattedRecord = formatted;
        }
    }
}

using System;
using NetSpot.Deployment.Localization;
using NetSpot.Deployment.Models;


namespace NetSpot.Deployment {
    /// <summary>
    /// Задает вопрос да/нет на консоли.
    /// </summary>
    internal sealed class ConsolePrompt : IPrompt {
        private Func<string> m_ReadLine;
        private bool m_IsConfirmed;


        #region Свойство: IsConfirmed
        /// <see cref="IPrompt.IsConfirmed"/>
        public bool IsConfirmed {
            get { return (m_IsConfirmed); }
            set { m_IsConfirmed = value; }
        }
        #endregion


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр, читающий ответы указанным методом.
        /// </summary>
        /// <param name="readLine">Читает строку ввода; null — конец ввода.</param>
        public ConsolePrompt(Func<string> readLine) {
            m_ReadLine = readLine;
        }
        #endregion


        #region Метод: Ask
        /// <summary>
        /// Показывает заголовок и вопрос и читает ответы, пока не будет введен ответ да или нет; конец ввода — нет.
        /// </summary>
        public ConsolePrompt Ask(string caption, string question) {
            string answer;


            do {
                Console.WriteLine("{0}: {1} [{2}] [{3}]", caption, question, Lang.PMT_YES_BUTTON_TEXT, Lang.PMT_NO_BUTTON_TEXT);
                answer = m_ReadLine();
            } while (answer != null && !Program.IsButton(answer, Lang.PMT_YES_BUTTON_TEXT) && !Program.IsButton(answer, Lang.PMT_NO_BUTTON_TEXT));
            m_IsConfirmed = (answer != null) && Program.IsButton(answer, Lang.PMT_YES_BUTTON_TEXT);

            return (this);
        }
        #endregion
    }
}

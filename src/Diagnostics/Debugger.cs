using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;


namespace NetSpot.Deployment.Diagnostics {
    /// <summary>
    /// Предоставляет простую реализацию журналирования.
    /// </summary>
    internal sealed class Debugger : IDisposable {
        #region Вложенный класс: LogFileDescriptor
        /// <summary>
        /// Describes one log file found in the repository; ordering is by creation time, oldest
        /// first, with null sorting before any descriptor.
        /// </summary>
        private sealed class LogFileDescriptor : IComparable<LogFileDescriptor> {
            private string m_Path;
            private DateTime m_CreationTime;
            private long m_BytesCount;
            private bool m_IsCurrent;


            /// <summary>
            /// Возвращает или задает полный путь к log-файлу.
            /// </summary>
            public string Path {
                get { return (m_Path); }
                set { m_Path = value; }
            }
            /// <summary>
            /// Возвращает или задает время создания log-файла.
            /// </summary>
            public DateTime CreationTime {
                get { return (m_CreationTime); }
                set { m_CreationTime = value; }
            }
            /// <summary>
            /// Возвращает или задает размер log-файла.
            /// </summary>
            public long BytesCount {
                get { return (m_BytesCount); }
                set { m_BytesCount = value; }
            }
            /// <summary>
            /// Возвращает или задает значение, показывающее, является ли log-файл текущим.
            /// </summary>
            public bool IsCurrent {
                get { return (m_IsCurrent); }
                set { m_IsCurrent = value; }
            }


            /// <summary>
            /// Инициализирует новый экземпляр.
            /// </summary>
            public LogFileDescriptor() {
                m_Path = null;
                m_CreationTime = DateTime.MinValue;
                m_BytesCount = 0;
                m_IsCurrent = false;
            }


            /// <param name="descriptor"/>
            public int CompareTo(LogFileDescriptor descriptor) {
                int result;


                if (descriptor != null) {
                    result = m_CreationTime.CompareTo(descriptor.m_CreationTime);
                } else {
                    // A non-null descriptor compares greater than null, as IComparable requires.
                    result = 1;
                }


                return (result);
            }
        }
        #endregion
        #region Вложенный класс: LogRecord
        /// <summary>
        /// Представляет запись журнала.
        /// </summary>
        private sealed class LogRecord {
            private DateTime m_Time;
            private ImportanceType m_Level;
            private string m_Message;

            private Exception m_Exception;


            /// <summary>
            /// Возвращает время сообщения.
            /// </summary>
            public DateTime Time {
                get { return (m_Time); }
            }
            /// <summary>
            /// Возвращает уровень сообщения.
            /// </summary>
            public ImportanceType Level {
                get { return (m_Level); }
            }
            /// <summary>
            /// Возвращает текст сообщения.
            /// </summary>
            public string Message {
                get { return (m_Message); }
            }
            /// <summary>
            /// Возвращает исключение, связанное с сообщением.
            /// </summary>
            public Exception Exception {
                get { return (m_Exception); }
            }


            /// <summary>
            /// Инициализирует новый экземпляр с указанным временем в формате UTC, уровнем важности и сообщением.
            /// </summary>
            /// <param name="time">Время сообщения в формате UTC.</param>
            /// <param name="level">Уровень важности, присвоенный сообщению.</param>
            /// <param name="message">Текст сообщения.</param>
            /// <param name="exception">Исключение, связанное с сообщением.</param>
            /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено в перечислении <see cref="ImportanceType"/>.</exception>
            /// <exception cref="ArgumentNullException">Значение <paramref name="message"/> — пустая ссылка.</exception>
            public LogRecord(DateTime time, ImportanceType level, string message, Exception exception = null) {
                #region Проверка параметров
                if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                    throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
                }

                if (message == null) {
                    throw (new ArgumentNullException("message", "The parameter value is null."));
                }
                #endregion

                m_Time = time;
                m_Level = level;
                m_Message = message;

                m_Exception = exception;
            }


            public override string ToString() {
                string type;
                string message;


                if (m_Exception != null) {
                    type = "[" + m_Exception.GetType().Name + "] ";
                } else {
                    type = string.Empty;
                }
                // Messages longer than 80 characters become 79 characters plus an ellipsis, 80 in
                // all; a 100-character message shows its first 79.
                if (m_Message.Length <= 80) {
                    message = m_Message;
                } else {
                    message = m_Message.Substring(0, 79) + "…";
                }

                return (string.Format("{0:dd.MM.yyyy HH:mm:ss} :: {1} :: {2}{3}", m_Time, m_Level, type, message));
            }
        }
        #endregion


        private object m_SyncRoot;
        private string m_RepositoryPath;
        private Encoding m_LogEncoding;

        /// <summary>
        /// Volatile so the unlocked level check in Log sees a value set from another thread.
        /// </summary>
        private volatile ImportanceType m_Level;

        /// <summary>
        /// Cached file text; reset to null after each write so the next read reloads it.
        /// </summary>
        private volatile string m_Content;
        private volatile bool m_IsRepositoryInitialized;
        private volatile FileStream m_CurrentLogFileStream;
        private volatile string m_CurrentLogFilePath;
        private volatile CmdQueue m_CmdQueue;


        /// <summary>
        /// Генерируется при появлении новой записи в журнале.
        /// </summary>
        public event LogEventHandler Logged;


        /// <summary>
        /// Возвращает или задает уровень важности доступных сообщений.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Значение параметра не определено в перечислении <see cref="ImportanceType"/>.</exception>
        public ImportanceType Level {
            get { return (m_Level); }
            set {
                #region Проверка параметров
                if (!Enum.IsDefined(typeof(ImportanceType), value)) {
                    throw (new ArgumentOutOfRangeException("value", value, "The parameter value isn't defined by the enumeration."));
                }
                #endregion

                m_Level = value;
            }
        }
        /// <summary>
        /// Возвращает применимое содержимое текстового файла журнала сообщений, расположенного в репозитории данного экземпляра.
        /// Если репозиторий еще не был инициализирован, возвращает null.
        /// </summary>
        public string Content {
            get {
                // Checked outside the lock as a cheap fast path; a stale non-null value can be
                // returned until the queue thread resets it after its next write.
                if (m_Content == null) {
                    lock (m_SyncRoot) {
                        if (m_IsRepositoryInitialized) {
                            // The stream is locked on its own because the queue thread writes to
                            // it under that lock and not under m_SyncRoot.
                            lock (m_CurrentLogFileStream) {
                                try {
                                    byte[] buffer = new byte[m_CurrentLogFileStream.Length];

                                    m_CurrentLogFileStream.Seek(0, SeekOrigin.Begin);
                                    // Reading moves the position to the end of what was read;
                                    // writes append from there, so the position has to end at the
                                    // file end.
                                    m_CurrentLogFileStream.Read(buffer, 0, buffer.Length);

                                    m_Content = m_LogEncoding.GetString(buffer);
                                } catch (Exception exc) {
                                    WriteExceptionToDebug(exc);

                                    try {
                                        // After a failed read the position may sit mid-file;
                                        // seeking to the end keeps later writes from overwriting
                                        // existing text.
                                        m_CurrentLogFileStream.Seek(0, SeekOrigin.End);
                                    } catch (Exception exc2) {
                                        WriteExceptionToDebug(exc2);
                                    }
                                }
                            }
                        }
                    }
                }

                return (m_Content);
            }
        }


        /// <summary>
        /// Инициализирует новый экземпляр.
        /// </summary>
        public Debugger() {
            #region Инициализация instance-переменных
            m_SyncRoot = new object();
            m_Level = ImportanceType.Info;

            m_Content = null;
            m_IsRepositoryInitialized = false;
            m_CurrentLogFileStream = null;
            m_CurrentLogFilePath = null;

            m_LogEncoding = Encoding.UTF8;

            m_CmdQueue = null;
            #endregion


            #region Определение пути к репозиторию
            string specialFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Logs are kept per user under the roaming application data folder.
            m_RepositoryPath = Path.Combine(specialFolderPath, "Peldatro", "NetSpot Installer", "Logs");
            #endregion
        }


        /// <summary>
        /// Выполнет закрытие репозитория (если тот был инициализирован).
        /// </summary>
        /// <remarks>
        /// <para>!! Текущий log-файл так же закрывается, но не удаляется. Для полного закрытия репозитория, очистив его, необходимо вызвать метод <see cref="CloseRepository"/> с параметром.</para>
        /// </remarks>
        public void Dispose() {
            CloseRepository(reset: false);
        }


        /// <summary>
        /// Инициализирует репозиторий (при первом успешном вызове) для дальнейшей записи сообщений.
        /// Если репозиторий уже был инициализирован, данный метод ничего не делает.
        /// При успешной инициализции репозитория, метод <see cref="InitRepository"/> осуществляет поиск всех log-файлов,
        /// расчет общего их размера и, в случае необходимости, удаление самых старых log-файлов.
        /// </summary>
        public void InitRepository() {
            lock (m_SyncRoot) {
                if (!m_IsRepositoryInitialized) {
                    List<LogFileDescriptor> descriptors;
                    long totalBytes;
                    long totalCount;


                    #region Подготовка репозитория
                    try {
                        Directory.CreateDirectory(m_RepositoryPath);
                    } catch (Exception exc) {
                        WriteExceptionToDebug(exc);
                    }
                    #endregion

                    descriptors = FindLogFiles();
                    // Sorted oldest first, so the loop below deletes the oldest files first.
                    descriptors.Sort();

                    totalBytes = descriptors.Sum(delegate(LogFileDescriptor o) { return (o.BytesCount); });
                    totalCount = descriptors.Count;

                    // Deletion goes on while the total is at least 10 MB (10 * 1024 * 1024 =
                    // 10485760 bytes) or there are at least 20 files; e.g. 20 files of 1 KB lose
                    // only the oldest one. A file that cannot be deleted is skipped and not
                    // subtracted.
                    for (int i = 0; (i < descriptors.Count) && (totalBytes >= 10 * 1024 * 1024 || totalCount >= 20); i++) {
                        try {
                            File.Delete(descriptors[i].Path);

                            totalBytes -= descriptors[i].BytesCount;
                            totalCount--;
                        } catch (Exception exc) {
                            WriteExceptionToDebug(exc);
                        }
                    }


                    #region Создание log-файла
                    if (Directory.Exists(m_RepositoryPath)) {
                        // Up to five random names are tried; FileMode.CreateNew also fails if
                        // another process creates the same file between the existence check and
                        // the open.
                        for (int i = 0; (i < 5) && (m_CurrentLogFileStream == null); i++) { // Для уверенности,
                            // что активный log-файл не будет создаваться поверх уже созданного другим экземпляром.

                            try {
                                string rhcode = CreateReadableHashCode();
                                string fileName = "ns_" + rhcode + ".log";
                                string filepath = Path.Combine(m_RepositoryPath, fileName);


                                if (!File.Exists(filepath)) {
                                    // FileShare.Read lets other instances read this file (for
                                    // their summaries) while this one keeps writing to it.
                                    m_CurrentLogFileStream = new FileStream(filepath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                                    m_CurrentLogFilePath = filepath;
                                    m_Content = null; // Для последующей загрузки.
                                }
                            } catch (Exception exc) {
                                WriteExceptionToDebug(exc);
                            }
                        }
                    }
                    #endregion

                    #region Запуск очереди
                    if (m_CurrentLogFileStream != null) {
                        for (int i = 0; (i < 5) && (m_CmdQueue == null); i++) {
                            try {
                                m_CmdQueue = new CmdQueue();
                            } catch (Exception exc) {
                                WriteExceptionToDebug(exc);
                            }
                        }
                    }
                    #endregion


                    #region Иинициализация всего репозитория
                    // The repository counts as initialized only when both the file and the queue
                    // exist; otherwise everything below is rolled back so a later call can try
                    // again.
                    if (m_CmdQueue != null) {
                        m_IsRepositoryInitialized = true;
                    }
                    #endregion

                    if (!m_IsRepositoryInitialized) {
                        if (m_CurrentLogFileStream != null) {
                            m_CurrentLogFileStream.Dispose();
                        }
                        m_CurrentLogFileStream = null;
                        m_CurrentLogFilePath = null;
                        m_Content = null;
                        if (m_CmdQueue != null) {
                            m_CmdQueue.Dispose();
                        }
                        m_CmdQueue = null;
                    }
                }
            }
        }
        /// <summary>
        /// Закрывает репозиторий текущего экземпляра.
        /// </summary>
        /// <param name="reset">
        /// true для очистки репозитория по указанному при <see cref="Debugger"/> пути; иначе, false.
        /// </param>
        public void CloseRepository(bool reset = false) {
            lock (m_SyncRoot) {
                if (m_IsRepositoryInitialized) {
                    #region Остановка очереди
                    // Waits for every queued record to be written before the stream is closed
                    // under it. New records are refused from here on, and the lock is let go
                    // meanwhile, so a Logged handler that calls Log or reads Content can end.
                    m_IsRepositoryInitialized = false;
                    Monitor.Exit(m_SyncRoot);
                    try {
                        m_CmdQueue.Wait();
                    } finally {
                        Monitor.Enter(m_SyncRoot);
                    }

                    m_CmdQueue.Dispose();
                    m_CmdQueue = null;
                    #endregion

                    m_CurrentLogFileStream.Dispose();
                    m_CurrentLogFileStream = null;
                    m_CurrentLogFilePath = null;
                    m_Content = null;


                    // Reset deletes every ns_*.log file in the folder, including files belonging
                    // to other instances that are not currently open.
                    if (reset) {
                        List<LogFileDescriptor> descriptors;


                        descriptors = FindLogFiles();
                        foreach (LogFileDescriptor appliedDescriptor in descriptors) {
                            try {
                                File.Delete(appliedDescriptor.Path);
                            } catch (Exception exc) {
                                WriteExceptionToDebug(exc);

                                continue;
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Собирает информацию по всем существующим log-файлам и возвращает ее в виде текста.
        /// </summary>
        public string CreateRepositorySummary() {
            StringBuilder builder = new StringBuilder();
            int errorsCount = 0;

            lock (m_SyncRoot) {
                if (m_IsRepositoryInitialized) {
                    List<LogFileDescriptor> descriptors;
                    string header;
                    string text;


                    descriptors = FindLogFiles();
                    descriptors.Sort();

                    foreach (LogFileDescriptor appliedDescriptor in descriptors) {
                        // The current file is skipped here and read from the open stream below,
                        // since this instance already holds it open.
                        if (!appliedDescriptor.IsCurrent) {
                            header = Path.GetFileName(appliedDescriptor.Path);
                            builder.AppendLine("========================= " + header + ":");
                            try {
                                // Opened sharing writes, since another instance may hold its own
                                // file open for writing.
                                using (StreamReader reader = new StreamReader(new FileStream(appliedDescriptor.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                                    text = reader.ReadToEnd();
                                }
                            } catch (Exception exc) {
                                WriteExceptionToDebug(exc);

                                errorsCount++;

                                text = "Error! Unable to read the file: " + appliedDescriptor.Path;
                            }
                            builder.AppendLine(text);
                            builder.AppendLine();
                        }
                    }
                    lock (m_CurrentLogFileStream) {
                        header = Path.GetFileName(m_CurrentLogFilePath);
                        builder.AppendLine("========================= " + header + " (current):");
                        try {
                            byte[] buffer = new byte[m_CurrentLogFileStream.Length];

                            m_CurrentLogFileStream.Seek(0, SeekOrigin.Begin);
                            m_CurrentLogFileStream.Read(buffer, 0, buffer.Length);

                            text = m_LogEncoding.GetString(buffer);
                        } catch (Exception exc) {
                            WriteExceptionToDebug(exc);

                            errorsCount++;

                            try {
                                m_CurrentLogFileStream.Seek(0, SeekOrigin.End);
                            } catch (Exception exc2) {
                                WriteExceptionToDebug(exc2);
                            }

                            text = "Error! Unable to read the file from stream.";
                        }
                        builder.AppendLine(text);
                        builder.AppendLine();
                    }

                    // The count includes the current file but not files that could not be
                    // enumerated.
                    builder.AppendLine(string.Format("Total log-files: {0}", descriptors.Count));
                    builder.AppendLine(string.Format("Errors: {0}", errorsCount));
                }
            }

            return (builder.ToString());
        }


        /// <summary>
        /// Выполняет поиск всех log-файлов и возвращает громозкую информацию по ним.
        /// </summary>
        private List<LogFileDescriptor> FindLogFiles() {
            List<LogFileDescriptor> result = new List<LogFileDescriptor>(20);


            if (Directory.Exists(m_RepositoryPath)) {
                try {
                    // Only top-level files matching ns_*.log are counted, so other files in the
                    // folder are never rotated or deleted.
                    foreach (string logFilePath in Directory.EnumerateFiles(m_RepositoryPath, "ns_*.log", SearchOption.TopDirectoryOnly)) {
                        try {
                            LogFileDescriptor descriptor;
                            FileInfo fileInfo = new FileInfo(logFilePath);


                            descriptor = new LogFileDescriptor();
                            descriptor.Path = logFilePath;
                            descriptor.CreationTime = fileInfo.CreationTime;
                            descriptor.BytesCount = fileInfo.Length;
                            // An ordinal path comparison; the current path is null before
                            // initialization, so nothing is marked current then.
                            descriptor.IsCurrent = logFilePath.Equals(m_CurrentLogFilePath);

                            result.Add(descriptor);
                        } catch (Exception exc) {
                            WriteExceptionToDebug(exc);

                            continue;
                        }
                    }
                } catch (Exception exc) {
                    WriteExceptionToDebug(exc);
                }
            }

            return (result);
        }
        /// <summary>
        /// Возвращает псевдо-уникальный хеш-код из 5 символов.
        /// </summary>
        private string CreateReadableHashCode() {
            string result;


            // The first 5 hex digits of a new GUID, about a million possible names; collisions are
            // handled by the retry loop in InitRepository.
            result = Guid.NewGuid().ToString("N").Substring(0, 5);


            return (result);
        }


        /// <summary>
        /// Записывает текстовое сообщение в журнал сообщений.
        /// </summary>
        /// <param name="level">Уровень важности сообщения.</param>
        /// <param name="message">Текст сообщения.</param>
        /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено перечислением <see cref="ImportanceType"/>.</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="message"/> — пустая ссылка.</exception>
        public void Log(ImportanceType level, string message) {
            #region Проверка параметров
            if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
            }
            if (message == null) {
                throw (new ArgumentNullException("message", "The parameter value is null."));
            }
            #endregion


            // Сравнение int'ов для увеличения быстродействия (ссылка: http://msdn.microsoft.com/en-us/library/ms229058.aspx).
            if ((int) level <= (int) m_Level) {
                // Locked so that the initialized flag and the queue cannot be torn down by
                // CloseRepository between the check and the Enqueue.
                lock (m_SyncRoot) {
                    if (m_IsRepositoryInitialized) {          
                        // The timestamp is taken now, on the caller's thread, so records keep the
                        // time of the call even if writing is delayed.
                        LogRecord record = new LogRecord(DateTime.UtcNow, level, message);


                        // Запись в файл и генерация события [Logged] выполняются в потоке очереди, чтобы вызов метода [Log]
                        // из обработчика события [Logged] не приводил к взаимной блокировке.
                        m_CmdQueue.Enqueue(Log, record);
                    }
                }
            }
        }
        /// <summary>
        /// Записывает форматированное сообщение в журнал сообщений.
        /// </summary>
        /// <param name="level">Уровень важности сообщения.</param>
        /// <param name="format">Формат сообщения.</param>
        /// <param name="args">Массив, содержащий 0 или более объектов, которые подставляются в формат.</param>
        /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено перечислением <see cref="ImportanceType"/>.</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="format"/> или <paramref name="args"/> — пустая ссылка.</exception>
        /// <exception cref="ArgumentException">Синтаксическая ошибка в <paramref name="format"/> предотвращает ее разбор.</exception>
        public void Log(ImportanceType level, string format, params object[] args) {
            #region Проверка параметров
            if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
            }
            if (format == null) {
                throw (new ArgumentNullException("format", "The parameter value is null."));
            }
            if (args == null) {
                throw (new ArgumentNullException("args", "The parameter value is null."));
            }
            #endregion


            if ((int) level <= (int) m_Level) {
                lock (m_SyncRoot) {
                    if (m_IsRepositoryInitialized) {          
                        LogRecord record;
                        string message;

                        try {
                            // Formatting runs on the caller's thread so a bad format string is
                            // reported to the caller instead of being swallowed by the queue.
                            message = string.Format(format, args);
                        } catch (FormatException exc) {
                            throw (new ArgumentException("Invalid parameter value", "format", exc));
                        }
                        record = new LogRecord(DateTime.UtcNow, level, message);


                        m_CmdQueue.Enqueue(Log, record);
                    }
                }
            }
        }
        /// <summary>
        /// Записывает текстовое сообщение, связанное с исключением, в журнал сообщений.
        /// </summary>
        /// <param name="level">Уровень важности сообщения.</param>
        /// <param name="exception">Исключение, связанное с сообщением.</param>
        /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено перечислением <see cref="ImportanceType"/>.</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="exception"/> пустая ссылка.</exception>
        public void Log(ImportanceType level, Exception exception) {
            #region Проверка параметров
            if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
            }
            if (exception == null) {
                throw (new ArgumentNullException("exception", "The parameter value is null."));
            }
            #endregion


            if ((int) level <= (int) m_Level) { // Сравнение int'ов для увеличения быстродействия (ссылка: http://msdn.microsoft.com/en-us/library/ms229058.aspx).
                lock (m_SyncRoot) {
                    if (m_IsRepositoryInitialized) {
                        // An empty message is used; the written record then carries only the
                        // header and the exception chain.
                        LogRecord record = new LogRecord(DateTime.UtcNow, level, string.Empty, exception);


                        m_CmdQueue.Enqueue(Log, record);
                    }
                }
            }
        }
        /// <summary>
        /// Записывает текстовое сообщение, связанное с исключением, в журнал сообщений.
        /// </summary>
        /// <param name="level">Уровень важности сообщения.</param>
        /// <param name="exception">Исключение, связанное с сообщением.</param>
        /// <param name="message">Текст сообщения.</param>
        /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено перечислением <see cref="ImportanceType"/>.</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="message"/> или <paramref name="exception"/> — пустая ссылка.</exception>
        public void Log(ImportanceType level, Exception exception, string message) {
            #region Проверка параметров
            if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
            }
            if (exception == null) {
                throw (new ArgumentNullException("exception", "The parameter value is null."));
            }
            if (message == null) {
                throw (new ArgumentNullException("message", "The parameter value is null."));
            }
            #endregion


            if ((int) level <= (int) m_Level) { // Сравнение int'ов для увеличения быстродействия (ссылка: http://msdn.microsoft.com/en-us/library/ms229058.aspx).
                lock (m_SyncRoot) {
                    if (m_IsRepositoryInitialized) {
                        LogRecord record = new LogRecord(DateTime.UtcNow, level, message, exception);


                        m_CmdQueue.Enqueue(Log, record);
                    }
                }
            }
        }
        /// <summary>
        /// Записывает форматированное сообщение, связанное с исключением, в журнал сообщений.
        /// </summary>
        /// <param name="level">Уровень важности сообщения.</param>
        /// <param name="exception">Исключение, связанное с сообщением.</param>
        /// <param name="format">Формат сообщения.</param>
        /// <param name="args">Массив, содержащий 0 или более объектов, которые подставляются в формат.</param>
        /// <exception cref="ArgumentOutOfRangeException">Значение <paramref name="level"/> не определено перечислением <see cref="ImportanceType"/>.</exception>
        /// <exception cref="ArgumentNullException">Значение <paramref name="exception"/>, <paramref name="format"/> или <paramref name="args"/> — пустая ссылка.</exception>
        /// <exception cref="ArgumentException">Синтаксическая ошибка в <paramref name="format"/> предотвращает ее разбор.</exception>
        public void Log(ImportanceType level, Exception exception, string format, params object[] args) {
            #region Проверка параметров
            if (!Enum.IsDefined(typeof(ImportanceType), level)) {
                throw (new ArgumentOutOfRangeException("level", level, "The parameter value isn't defined by the enumeration."));
            }
            if (exception == null) {
                throw (new ArgumentNullException("exception", "The parameter value is null."));
            }
            if (format == null) {
                throw (new ArgumentNullException("format", "The parameter value is null."));
            }
            if (args == null) {
                throw (new ArgumentNullException("args", "The parameter value is null."));
            }
            #endregion


            if ((int) level <= (int) m_Level) { // Сравнение int'ов для увеличения быстродействия (ссылка: http://msdn.microsoft.com/en-us/library/ms229058.aspx).
                lock (m_SyncRoot) {
                    if (m_IsRepositoryInitialized) {
                        LogRecord record;
                        string message;

                        try {
                            message = string.Format(format, args);
                        } catch (FormatException exc) {
                            throw (new ArgumentException("Invalid parameter value", "format", exc));
                        }
                        record = new LogRecord(DateTime.UtcNow, level, message, exception);


                        m_CmdQueue.Enqueue(Log, record);
                    }
                }
            }
        }
        /// <summary>
        /// Выполняет запись в текстовый файл и генерирует событие <see cref="Logged"/>.
        /// </summary>
        /// <param name="record">Запись журнала.</param>
        private void Log(LogRecord record) {
            #region Запись формата
            // Runs only on the queue thread, so records are written one at a time in the order
            // they were enqueued.
            string text = GetFormattedRecord(record);
            #endregion

            #region Запись в файл
            lock (m_CurrentLogFileStream) {
                try {
                    byte[] buffer = m_LogEncoding.GetBytes(text);

                    m_CurrentLogFileStream.Write(buffer, 0, buffer.Length);
                    m_CurrentLogFileStream.Flush();
                    // Clearing the cache makes the next Content read include this record.
                    m_Content = null; // Для последующей загрузки.
                } catch (Exception exc) {
                    WriteExceptionToDebug(exc);
                }
            }
            #endregion


            #region Генерация события
            LogEventArgs args = new LogEventArgs(text);


            // Raised outside the stream lock, after the write, so handlers can read Content or
            // call Log without deadlock.
            OnLogged(args);
            #endregion
        }
        /// <summary>
        /// Метод создает форматированную версию записи.
        /// </summary>
        private string GetFormattedRecord(LogRecord record) {
            StringBuilder builder;
            string combination;


            builder = new StringBuilder();


            #region Форматирование заголовка
            string level = record.Level.ToString();
            // Only the first letter of the level name is written, e.g. "(W)" for Warning; the time
            // is the UTC time from the record.
            combination = string.Format("{0:dd.MM.yyyy HH:mm:ss} ({1}) > {2}", record.Time, level[0], record.Message);


            builder.AppendLine(combination);
            #endregion


            // Добавление всех исключений.
            for (Exception exception = record.Exception; exception != null; exception = exception.InnerException) {
                Type type = exception.GetType();

                #region Добавление типа и сообщения
                combination = "[" + type.Name + "]: " + exception.Message;
                builder.AppendLine(combination);
                #endregion

                #region Добавление StackTrace
                if (exception.StackTrace == null) {
                    combination = "(no stacktrace)";
                } else {
                    combination = exception.StackTrace;
                }
                builder.AppendLine(combination);
                builder.AppendLine();
                #endregion
            }

            return (builder.ToString());
        }
        /// <summary>
        /// Генерирует событие <see cref="Logged"/> с указанными данными.
        /// </summary>
        /// <param name="args">Данные для события.</param>
        private void OnLogged(LogEventArgs args) {
            if (Logged != null) {
                // Each handler is called separately so one throwing handler does not keep the rest
                // from being called.
                foreach (LogEventHandler handler in Logged.GetInvocationList()) {
                    try {
                        handler(this, args);
                    } catch (Exception exc) {
                        WriteExceptionToDebug(exc);
                    }
                }
            }
        }


        private void WriteExceptionToDebug(Exception exception) {
            // Do not do anything. Hide log system exceptions.
        }
    }
}

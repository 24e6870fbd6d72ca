/*
 * Creates reports and posts their fields as a form to the report server through WebClient, with
 * the upload bounded by a timeout. Each accepted post records the report's type and error text in
 * m_Reported. IsAlreadyReported checks that set, so a failure with the same text is offered for
 * reporting once per instance. Every access to the set is made under a lock on the set itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using System.Threading.Tasks;


namespace NetSpot.Deployment.Models {
    /// <summary>
    /// Отправляет репорты об ошибках формой (POST) на адрес сервера репортов.
    /// </summary>
    public sealed class ErrorReporter : IErrorReporter {
        /// <summary>
        /// Тип и ошибка каждого успешно отправленного репорта.
        /// </summary>
        private HashSet<string> m_Reported;


        #region Конструктор
        /// <summary>
        /// Инициализирует новый экземпляр.
        /// </summary>
        public ErrorReporter() {
            // The set lives only as long as this instance, so the record of sent reports is lost
            // when the process ends.
            m_Reported = new HashSet<string>();
        }
        #endregion


        #region Метод: CreateReport
        /// <see cref="IErrorReporter.CreateReport"/>
        public IErrorReport CreateReport(ErrorReportType type) {
            return (new ErrorReport(type));
        }
        #endregion
        #region Метод: IsAlreadyReported
        /// <see cref="IErrorReporter.IsAlreadyReported"/>
        public bool IsAlreadyReported(IErrorReport report) {
            if (report == null) {
                throw (new ArgumentNullException("report", "The parameter value is null."));
            }

            lock (m_Reported) {
                // Example: a Crash report whose Error is "text" has the key "Crash", a newline,
                // then "text"; Description and Email do not affect the check.
                return (m_Reported.Contains(GetKey(report)));
            }
        }
        #endregion
        #region Метод: ReportAsync
        /// <see cref="IErrorReporter.ReportAsync(Uri, IErrorReport)"/>
        public Task<bool> ReportAsync(Uri uri, IErrorReport report) {
            // An infinite timeout makes Task.Delay never finish, so only the upload itself ends
            // the wait.
            return (ReportAsync(uri, report, Timeout.InfiniteTimeSpan));
        }
        /// <summary>
        /// Отправляет поля репорта формой на <paramref name="uri"/>; true, только если сервер принял репорт до истечения <paramref name="timeout"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException">Значение <paramref name="uri"/> или <paramref name="report"/> — пустая ссылка.</exception>
        public Task<bool> ReportAsync(Uri uri, IErrorReport report, TimeSpan timeout) {
            if (uri == null) {
                throw (new ArgumentNullException("uri", "The parameter value is null."));
            }
            if (report == null) {
                throw (new ArgumentNullException("report", "The parameter value is null."));
            }

            return (PostAsync(uri, report, timeout));
        }
        #endregion


        #region Вспомогательные методы
        private async Task<bool> PostAsync(Uri uri, IErrorReport report, TimeSpan timeout) {
            NameValueCollection form = new NameValueCollection {
                { "Type", report.Type.ToString() },
                { "Error", report.Error },
                { "Description", report.Description },
                { "Version", report.Version },
                { "Preferences", report.Preferences },
                { "Shell", report.Shell },
                { "Log", report.Log },
                { "SystemInfo", report.SystemInfo },
                { "SystemEvents", report.SystemEvents },
                { "Email", report.Email }
            };


            using (WebClient client = new WebClient()) {
                Task<byte[]> upload = client.UploadValuesTaskAsync(uri, "POST", form);

                // On timeout the upload is cancelled and false is returned; the report is not
                // recorded, so it can be offered and sent again.
                if (await Task.WhenAny(upload, Task.Delay(timeout)) != upload) {
                    client.CancelAsync();

                    return (false);
                }
                try {
                    // Awaiting rethrows the upload's failure; a WebException becomes false, and
                    // any other exception goes to the caller.
                    await upload;
                } catch (WebException) {
                    return (false);
                }
            }
            // The key is recorded only after the server accepted the post.
            lock (m_Reported) {
                m_Reported.Add(GetKey(report));
            }

            return (true);
        }
        private static string GetKey(IErrorReport report) {
            // The newline separates the type from the error text in the key.
            return (report.Type + "\n" + report.Error);
        }
        #endregion
    }
}

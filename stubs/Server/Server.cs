// Stand-in for the product's web server. It serves a ClickOnce deployment folder under /deployment/
// and stores each error report posted to /report as one text file; anything else gets 404.
// Start: mono stubs/Server/bin/Debug/net48/Server.exe [deployment folder] [reports folder]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;


namespace NetSpot.Deployment.Stubs {
    /// <summary>
    /// A small HttpListener server for the installer's deployment and error reports.
    /// </summary>
    public static class Server {
        /// <summary>
        /// Listens on http://localhost:8733/ until the process ends.
        /// </summary>
        private static void Main(string[] args) {
            string deployment = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("stubs", "deployment"));
            string reports = Path.GetFullPath(args.Length > 1 ? args[1] : "reports");


            Start("http://localhost:8733/", deployment, reports);
            Console.WriteLine("Serving {0} under http://localhost:8733/deployment/, storing reports in {1}.", deployment, reports);
            Thread.Sleep(Timeout.Infinite);
        }


        /// <summary>
        /// Starts listening on the prefix and answers requests on a background thread until the listener is stopped.
        /// </summary>
        public static HttpListener Start(string prefix, string deploymentFolder, string reportsFolder) {
            HttpListener listener = new HttpListener();


            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(delegate() {
                while (listener.IsListening) {
                    try {
                        Answer(listener.GetContext(), deploymentFolder, reportsFolder);
                    } catch (Exception exc) when (exc is HttpListenerException || exc is ObjectDisposedException || exc is InvalidOperationException) {
                        // The listener was stopped.
                    }
                }
            }) { IsBackground = true }.Start();

            return (listener);
        }


        private static void Answer(HttpListenerContext context, string deploymentFolder, string reportsFolder) {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string file = Path.Combine(deploymentFolder, path.Substring(Math.Min(path.Length, "/deployment/".Length)));
            byte[] body = new byte[0];


            context.Response.StatusCode = 404;
            if (request.HttpMethod == "GET" && path.StartsWith("/deployment/") && File.Exists(file)) {
                body = File.ReadAllBytes(file);
                context.Response.StatusCode = 200;
            } else if (request.HttpMethod == "POST" && path == "/report") {
                string form;

                using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) {
                    form = reader.ReadToEnd();
                }
                Directory.CreateDirectory(reportsFolder);
                File.WriteAllText(Path.Combine(reportsFolder, "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 5) + ".txt"),
                    string.Join(Environment.NewLine, form.Split('&').Select(Decode)) + Environment.NewLine);
                context.Response.StatusCode = 200;
            }
            Console.WriteLine("{0} {1} {2}", request.HttpMethod, path, context.Response.StatusCode);
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
        /// <summary>
        /// Turns one name=value pair of a form into "name: value".
        /// </summary>
        private static string Decode(string pair) {
            string[] parts = pair.Split(new char[] { '=' }, 2);


            return (string.Join(": ", parts.Select(o => Uri.UnescapeDataString(o.Replace('+', ' ')))));
        }
    }
}

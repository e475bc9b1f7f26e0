/*
 * Gives each test its own web server, TEMP folder, event list and captured standard output. The
 * constructor creates the folder, points TEMP at it, starts an HttpListener on a free loopback
 * port with a serving thread, and redirects Console.Out. Answer serves registered files plus the
 * /status/ and /slow/ paths and records every request. Until and AssertPrinted wait while pumping
 * UI messages, and Dispose restores the console and stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeLin.Tests
{
    /// <summary>
    /// What the web page and its server are to the controls: files served on 127.0.0.1, a fresh TEMP for each
    /// test, the events that a control raised, and what the mail stand-in wrote to standard output.
    /// </summary>
    public class TestHost : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and so per test, keeps saved files from one test out of the
        /// next.
        /// </summary>
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "DocumentAx-" + Guid.NewGuid().ToString("N"));
        protected readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        protected readonly List<string> Requests = new List<string>();
        protected readonly List<string> Events = new List<string>();
        protected readonly string Url;
        private readonly HttpListener listener = new HttpListener();
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter consoleOut = Console.Out;

        public TestHost()
        {
            Directory.CreateDirectory(Temp);
            // TEMP, Console.Out and the server are process-wide, which is why the assembly turns
            // off parallel test runs.
            Environment.SetEnvironmentVariable("TEMP", Temp);
            // Binding to port 0 makes the system choose a free port. The socket is stopped again
            // so that HttpListener can take that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port + "/";
            socket.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // From here on, everything written to Console, including the "Mail:" lines, goes to
            // Output.
            Console.SetOut(output);
        }

        /// <summary>Standard output since the test began: the mails that were displayed.</summary>
        protected string Output
        {
            get { return output.ToString(); }
        }

        /// <summary>
        /// Handlers can fire on worker threads while the test thread reads Events, so both Record
        /// and HasEvent lock the list.
        /// </summary>
        protected void Record(string name, params object[] values)
        {
            lock (Events)
                Events.Add(name + (values.Length > 0 ? " " + string.Join(" ", values) : ""));
        }

        protected bool HasEvent(string text)
        {
            lock (Events)
                return Events.Exists(e => e.StartsWith(text));
        }

        /// <summary>Waits, pumping the UI thread's messages, until the condition holds.</summary>
        protected static void Until(Func<bool> condition)
        {
            // A wait fails the test after 30 seconds.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // Pumping messages lets work queued to the UI thread run while the test waits on
                // that same thread.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits until CUPS has written the whole PDF of the job with that title.</summary>
        protected static void AssertPrinted(string title)
        {
            // The PDF printer writes into ~/PDF, and files are matched by the job title that lp
            // was given with -t.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // Requiring "%PDF" at the start and "%%EOF" at the end rejects files that are still
            // being written.
            Until(() => Directory.Exists(folder) && Directory.GetFiles(folder, title + "*")
                .Select(File.ReadAllText).Any(pdf => pdf.StartsWith("%PDF") && pdf.TrimEnd().EndsWith("%%EOF")));
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request runs on a pool thread, so the slow download cannot hold up other
                // requests.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            // Files are looked up without the query, while Requests keeps it:
            // "/app/docs/docsp_1.PDF?RangeType=0&range=2" finds "/app/docs/docsp_1.PDF". A "&"
            // without a "?" stays part of the path.
            string path = context.Request.Url.AbsolutePath;
            lock (Requests)
                Requests.Add(context.Request.Url.PathAndQuery);
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] content;
                if (path.StartsWith("/status/"))
                    response.StatusCode = int.Parse(path.Substring(8));
                else if (path.StartsWith("/slow/"))
                {
                    // Declares 1 << 20 bytes and sends 1 << 10 blocks of 1024 bytes, flushing each
                    // block and pausing 50 ms.
                    response.ContentLength64 = 1 << 20;
                    for (int i = 0; i < 1 << 10; i++)
                    {
                        response.OutputStream.Write(new byte[1024], 0, 1024);
                        response.OutputStream.Flush();
                        Thread.Sleep(50);
                    }
                }
                else if (Files.TryGetValue(path, out content))
                {
                    response.ContentLength64 = content.Length;
                    response.OutputStream.Write(content, 0, content.Length);
                }
                else
                    response.StatusCode = 404;
                response.Close();
            }
            catch (Exception)
            {
                // Writing fails when the client has gone, such as after a cancel, so the response
                // is aborted rather than closed.
                response.Abort();
            }
        }

        public virtual void Dispose()
        {
            // Dispose restores the real console before closing the listener, and closing the
            // listener stops Serve.
            Console.SetOut(consoleOut);
            listener.Close();
        }
    }
}

/*
 * Runs the two controls from a console the way a web page would script them. Main wires every
 * event of the processing control to Print and then runs the page form on the STA thread. Once the
 * form has loaded, a background thread reads commands and queues each one onto the UI thread. Run
 * splits the command word from its arguments and calls the matching control member. The viewer is
 * created by the "view" command and shared by "viewprint", "viewemail" and "isok".
 */
using System;
using System.Threading;
using System.Windows.Forms;
using LormeLin;

namespace DocumentAxHost
{
    /// <summary>
    /// Plays the web page that loads the two controls: reads one command a line from standard input, runs it on
    /// the UI thread as Internet Explorer calls the controls, and prints what it returns and every event.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The form plays the page: it owns the UI thread that every command runs on and hosts the
        /// viewer.
        /// </summary>
        private static readonly Form page = new Form { Text = "DocumentAx host" };
        private static readonly DocumentProcessAx processAx = new DocumentProcessAx();
        /// <summary>
        /// Null until the first "view" command, so "viewprint", "viewemail" or "isok" before that
        /// throws NullReferenceException, and Run's catch prints it as "failed: ...".
        /// </summary>
        private static OfficeDocumnetViewerAx viewer;

        /// <summary>
        /// WinForms and ActiveX hosting need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            processAx.OnFileDownloadStarted += name => Print("OnFileDownloadStarted", name);
            processAx.OnFileDownloadProgressChanged += (name, received, total, percent) => Print("OnFileDownloadProgressChanged", name, received, total, percent);
            processAx.OnFileDownloadFinished += name => Print("OnFileDownloadFinished", name);
            processAx.OnEmailClientOpenStarted += () => Print("OnEmailClientOpenStarted");
            processAx.OnEmailClientOpenFinished += () => Print("OnEmailClientOpenFinished");
            processAx.OnPrintStarted += name => Print("OnPrintStarted", name);
            processAx.OnPrintFinished += name => Print("OnPrintFinished", name);
            processAx.OnPagePrint += (name, pageIndex, pageCount) => Print("OnPagePrint", name, pageIndex, pageCount);
            processAx.OnError += (code, message) => Print("OnError", code, message);
            processAx.OnDebug += message => Print("OnDebug", message);
            // The reader starts only after Load, when the form has a window handle; BeginInvoke
            // throws InvalidOperationException before the handle exists.
            page.Load += (sender, e) => new Thread(ReadCommands) { IsBackground = true }.Start();
            Application.Run(page);
        }

        private static void ReadCommands()
        {
            string line;
            // Reading stops at end of input or at a line that is "quit" after trimming.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string command = line.Trim();
                // Blank lines are skipped; every other command is queued with BeginInvoke so it
                // runs on the UI thread, which the Office control insists on.
                if (command.Length > 0)
                    page.BeginInvoke((MethodInvoker)(() => Run(command)));
            }
            // Closing the form ends Application.Run; the reader thread is a background thread, so
            // it does not keep the process alive.
            page.BeginInvoke((MethodInvoker)page.Close);
        }

        private static void Run(string line)
        {
            string[] args = line.Split(new[] { ' ' }, 2);
            string rest = args.Length > 1 ? args[1] : "";
            try
            {
                // Command words are matched exactly and are case-sensitive.
                switch (args[0])
                {
                    case "version":
                        Console.WriteLine(processAx.Version);
                        break;
                    case "printers":
                        Console.WriteLine(processAx.GetLocalPrints());
                        break;
                    case "papers":
                        Console.WriteLine(processAx.GetPaperSizes());
                        break;
                    case "email":
                        args = Arguments(rest, 3);
                        processAx.EmailAsync(args[0], args[1], args[2]);
                        break;
                    case "emailbatch":
                        args = Arguments(rest, 4);
                        processAx.EmailBatchAsync(args[0], args[1], args[2], args[3]);
                        break;
                    case "print":
                        args = Arguments(rest, 2);
                        processAx.PrintAsync(args[0], args[1]);
                        break;
                    case "cancel":
                        processAx.CancelAction();
                        break;
                    case "view":
                        args = Arguments(rest, 2);
                        View(args[0], args[1]);
                        break;
                    case "viewprint":
                        viewer.Print();
                        break;
                    case "viewemail":
                        viewer.Email();
                        break;
                    case "isok":
                        Console.WriteLine(viewer.IsOk());
                        break;
                    default:
                        Console.WriteLine("unknown command: " + args[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Each "view" replaces the previous viewer, disposing it first, so the page never holds
        /// two live viewers.
        /// </summary>
        private static void View(string url, string name)
        {
            if (viewer != null)
                viewer.Dispose();
            // The URL and name are set before the viewer joins the page, and the handlers are
            // attached before Controls.Add, so any events it raises once shown are printed.
            viewer = new OfficeDocumnetViewerAx { WebFileUrl = url, WebFileName = name, Dock = DockStyle.Fill };
            viewer.ControlLoaded += () => Print("ControlLoaded");
            viewer.FileDownloadStarted += fileName => Print("FileDownloadStarted", fileName);
            viewer.FileDownloadProgressChanged += (fileName, received, total, percent) => Print("FileDownloadProgressChanged", fileName, received, total, percent);
            viewer.FileDownloadFinished += fileName => Print("FileDownloadFinished", fileName);
            viewer.Error += (code, message) => Print("Error", code, message);
            page.Controls.Add(viewer);
        }

        /// <summary>
        /// Splits the arguments of a command; the last one takes the rest of the line and may be left out.
        /// </summary>
        private static string[] Arguments(string rest, int count)
        {
            // The count limits the split, so the last slot keeps any spaces: Arguments("a.pdf my
            // file.pdf", 2) gives "a.pdf" and "my file.pdf".
            string[] given = rest.Split(new[] { ' ' }, count, StringSplitOptions.RemoveEmptyEntries);
            string[] args = new string[count];
            for (int i = 0; i < count; i++)
                args[i] = i < given.Length ? given[i] : "";
            return args;
        }

        private static void Print(string name, params object[] values)
        {
            // Writes one line per event, such as "event OnPagePrint a.pdf 1 3", or just "event
            // OnEmailClientOpenStarted" when there are no values.
            Console.WriteLine("event " + name + (values.Length > 0 ? " " + string.Join(" ", values) : ""));
        }
    }
}

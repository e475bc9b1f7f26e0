// Stand-in for Internet Explorer's browser control (AxSHDocVw.AxWebBrowser). Navigate loads a file and raises
// DocumentComplete; the browser object's ExecWB(OLECMDID_PRINT) hands the loaded file to the default printer
// through CUPS (lp), the work that Internet Explorer and its PDF reader do on Windows. It shows no dialog.
// See README.md.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SHDocVw;

namespace AxSHDocVw
{
    public class AxWebBrowser : Control
    {
        private readonly Browser browser = new Browser();

        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public void Navigate(string url)
        {
            browser.Load(url);
            object location = url;
            if (DocumentComplete != null)
                DocumentComplete(browser, ref location);
        }

        public object GetOcx()
        {
            return browser;
        }

        private class Browser : IWebBrowser2
        {
            private string title;
            private byte[] content;

            public void Load(string url)
            {
                content = File.ReadAllBytes(url);
                title = Path.GetFileName(url);
            }

            public void ExecWB(OLECMDID cmdID, OLECMDEXECOPT cmdexecopt, ref object pvaIn, ref object pvaOut)
            {
                var startInfo = new ProcessStartInfo("lp", "-t \"" + title + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process lp = Process.Start(startInfo))
                {
                    lp.StandardInput.BaseStream.Write(content, 0, content.Length);
                    lp.StandardInput.Close();
                    string error = lp.StandardError.ReadToEnd();
                    lp.WaitForExit();
                    if (lp.ExitCode != 0)
                        throw new InvalidOperationException("Print failed: " + error.Trim());
                }
            }
        }
    }
}

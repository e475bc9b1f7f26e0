using System.Windows.Forms;
using SHDocVw;

namespace LormeLin
{
    /// <summary>
    /// The print window: loads a downloaded file into the browser control and prints it once it is loaded.
    /// </summary>
    public class PdfPrintDocument : Form
    {
        public static AxSHDocVw.AxWebBrowser webBrowser1;
        private static PdfPrintDocument printWindow;
        private bool m_showPrintDialog;

        public void InitializeComponent()
        {
            webBrowser1 = new AxSHDocVw.AxWebBrowser();
            webBrowser1.Dock = DockStyle.Fill;
            webBrowser1.DocumentComplete += new DWebBrowserEvents2_DocumentCompleteEventHandler(webBrowser1_DocumentComplete);
            this.Controls.Add(webBrowser1);
        }

        public void DoFilePrint(bool showPrintDialog, string filePath)
        {
            m_showPrintDialog = showPrintDialog;
            webBrowser1.Navigate(filePath);
            printWindow = this;
        }

        private void webBrowser1_DocumentComplete(object pDisp, ref object URL)
        {
            object pvaIn = null;
            object pvaOut = null;
            ((IWebBrowser2)webBrowser1.GetOcx()).ExecWB(OLECMDID.OLECMDID_PRINT,
                m_showPrintDialog ? OLECMDEXECOPT.OLECMDEXECOPT_PROMPTUSER : OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER,
                ref pvaIn, ref pvaOut);
        }

        /// <summary>
        /// Brings an earlier print window that is still open to the front.
        /// </summary>
        /// <returns>whether there was one</returns>
        public static bool showprintwindow()
        {
            if (printWindow == null || printWindow.IsDisposed)
                return false;
            printWindow.BringToFront();
            return true;
        }
    }
}

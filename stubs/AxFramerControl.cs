// Stand-in for the DSOFramer Office-document control (AxDSOFramer.AxFramerControl); Office itself is a host
// program that is not rebuilt here. Open shows the opened file's name in the control, Close clears it.
// Like the ActiveX control, it takes calls only on the thread that created it. See README.md.
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace AxDSOFramer
{
    public class AxFramerControl : Label, ISupportInitialize
    {
        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Open(object document, object readOnly, object progId, object webUsername, object webPassword)
        {
            CheckThread();
            string path = (string)document;
            if (!File.Exists(path))
                throw new FileNotFoundException("Cannot open the document.", path);
            Text = Path.GetFileName(path);
        }

        public void Close()
        {
            CheckThread();
            Text = "";
        }

        public void Activate()
        {
            CheckThread();
            Focus();
        }

        private void CheckThread()
        {
            if (InvokeRequired)
                throw new InvalidOperationException("The control was called from a thread other than the one that created it.");
        }
    }
}

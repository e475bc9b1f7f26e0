/*
 * Provides an ActiveX user control that downloads a document over HTTP and shows it in a hosted
 * DSOFramer control, raising COM events as it goes. On load it fires ControlLoaded, then passes
 * WebFileUrl and WebFileName to OpenAsync, which runs OpenWork on a thread-pool thread. OpenWork
 * buffers the response in memory, writes it into the TEMP folder, and marshals back to the UI
 * thread to open it in the viewer. Failures are reported through the Error event with a numeric
 * code rather than thrown. Print and Email pass the same URL and name to a DocumentProcessAx, and
 * the IObjectSafety methods answer the host's safety queries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AxDSOFramer;
using System.Net;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SHDocVw;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Diagnostics;

namespace LormeLin
{
   [ProgId("DocumentAx.OfficeDocumnetViewerAx")]
    [Guid("F013DDE6-872F-454F-8B77-C012DB32077E")]
    [ComSourceInterfaces(typeof(IOfficeViewerAxEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IOfficeViewerAx))]
    [ComVisible(true)]
    public partial  class OfficeDocumnetViewerAx : UserControl, IOfficeViewerAx,IObjectSafety
    {
        /// <summary>
        /// Set while OpenWork runs and cleared in its finally block on the worker thread.
        /// </summary>
        protected bool m_downloading;
        protected bool m_hasError;
        protected int m_printPageCount = 1;
        protected int m_printPage;
        protected string m_fileName = "";
        /// <summary>
        /// TEMP plus a trailing backslash. The separator makes the later prefix test reject a
        /// sibling such as C:\Temp2 when TEMP is C:\Temp. If TEMP is unset, the concatenation
        /// yields just a backslash, which GetFullPath turns into the current drive's root.
        /// </summary>
        readonly string _temporaryFolder = System.Environment.GetEnvironmentVariable("TEMP") + "\\";//临时文件夹

        /// <summary>
        /// Read by both IObjectSafety methods. Clearing it makes the dispatch interfaces report no
        /// enabled options and refuse the untrusted-caller setting.
        /// </summary>
        public bool _fSafeForScripting = true;
        /// <summary>
        /// Plays the same role as the scripting flag, but for the persistence interfaces and the
        /// untrusted-data option.
        /// </summary>
        public bool _fSafeForInitializing = true;
        /// <summary>
        /// Chunk size for each read from the response stream.
        /// </summary>
        private const int BUFFER_SIZE = 4096;
        /// <summary>
        /// 300000 ms, or five minutes, applied both to the request and to each stream read.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 300000;

        /// <summary>
        /// Compared against Guid.ToString("B") output, which is lowercase inside braces. These
        /// strings must stay lowercase and braced for the switch cases to match.
        /// </summary>
        public const string _IID_IDispatch = "{00020400-0000-0000-c000-000000000046}";
        public const string _IID_IDispatchEx = "{a6ef9860-c720-11d0-9337-00a0c90dcaa9}";
        public const string _IID_IPersistStorage = "{0000010a-0000-0000-c000-000000000046}";
        public const string _IID_IPersistStream = "{00000109-0000-0000-c000-000000000046}";
        public const string _IID_IPersistPropertyBag = "{37d84f60-42cb-11ce-8135-00aa004bb851}";

        /// <summary>
        /// Bit flags: caller is 1 and data is 2, so both together make 3.
        /// </summary>
        public const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        public const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        public const int S_OK = 0;
        /// <summary>
        /// unchecked is needed because these HRESULT values exceed int.MaxValue when written as hex
        /// literals.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);

        /// <summary>
        /// Matches OpenWork's signature so that OpenAsync can start it with BeginInvoke.
        /// </summary>
        public delegate void OpenHandler(string fileUrl, string fileName);
        /// <summary>
        /// ComVisible(false) keeps the delegate types out of the COM view; the events reach COM
        /// only through the source interface.
        /// </summary>
        [ComVisible(false)]
        public delegate void ControlLoadedHandler();
        [ComVisible(false)]
        public delegate void FileDownloadStartedHandler(string fileName);
        [ComVisible(false)]
        public delegate void FileDownloadFinishedHandler(string fileName);
        [ComVisible(false)]
        public delegate void FileDownloadProgressChangedHandler(string fileName, long bytesReceived, long totalBytesToReceive, int progressPercentage);
        [ComVisible(false)]
        public delegate void ErrorHandler(string errorCode, string errMessage);

        private ControlLoadedHandler controlLoaded;

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public OfficeDocumnetViewerAx()
        {
            InitializeComponent();
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        private void OfficeDocumnetViewerAx_Load(object sender, EventArgs e)
        {
            OnControlLoaded();
            OpenAsync(WebFileUrl, WebFileName);
        }



        /// <summary>
        /// Raised when version of .NET object load completed.
        /// </summary>
        public event ControlLoadedHandler ControlLoaded
        {
            // Lock-free add: read the current delegate, build the combined one, and publish it
            // only if no other thread changed the field meanwhile. CompareExchange returns the
            // value it found, so a mismatch means another thread got there first, and the loop
            // retries with the fresh value.
            add
            {
                ControlLoadedHandler handler;
                ControlLoadedHandler newHandler;
                do
                {
                    handler = this.controlLoaded;
                    newHandler = (ControlLoadedHandler)System.Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.controlLoaded, newHandler, handler) != handler);
            }
            // Removal uses the same retry loop. Delegate.Remove returns null once the last handler
            // is gone, which the raiser treats as having no subscribers.
            remove
            {
                ControlLoadedHandler handler;
                ControlLoadedHandler newHandler;
                do
                {
                    handler = this.controlLoaded;
                    newHandler = (ControlLoadedHandler)System.Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.controlLoaded, newHandler, handler) != handler);
            }
        }

        /// <summary>
        /// Called when the ControlLoaded event fires.
        /// </summary>
        [ComVisible(false)]
        private void OnControlLoaded()
        {
            // Handlers run synchronously on the calling thread, which here is the UI thread during
            // Load.
            if (controlLoaded != null)
            {
                controlLoaded();
            }
        }

        private FileDownloadStartedHandler fileDownloadStarted;
        /// <summary>
        /// Raised when download .NET object.
        /// </summary>
        public event FileDownloadStartedHandler FileDownloadStarted
        {
            // Uses the same compare-and-swap loop as ControlLoaded's accessors; so do the events
            // below.
            add
            {
                FileDownloadStartedHandler handler;
                FileDownloadStartedHandler newHandler;
                do
                {
                    handler = this.fileDownloadStarted;
                    newHandler = (FileDownloadStartedHandler)System.Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadStarted, newHandler, handler) != handler);
            }
            remove
            {
                FileDownloadStartedHandler handler;
                FileDownloadStartedHandler newHandler;
                do
                {
                    handler = this.fileDownloadStarted;
                    newHandler = (FileDownloadStartedHandler)System.Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadStarted, newHandler, handler) != handler);
            }
        }

        /// <summary>
        /// Called when the FileDownloadStarted event fires.
        /// </summary>
        [ComVisible(false)]
        private void OnFileDownloadStarted(string fileName)
        {
            // Raised from OpenWork's worker thread, so handlers run off the UI thread.
            if (fileDownloadStarted != null)
            {
                fileDownloadStarted(fileName);
            }
        }


        private FileDownloadFinishedHandler fileDownloadFinished;

        /// <summary>
        /// Raised when download .NET object terminated with no error.
        /// </summary>
        public event FileDownloadFinishedHandler FileDownloadFinished
        {
            add
            {
                FileDownloadFinishedHandler handler;
                FileDownloadFinishedHandler newHandler;
                do
                {
                    handler = this.fileDownloadFinished;
                    newHandler = (FileDownloadFinishedHandler)System.Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadFinished, newHandler, handler) != handler);
            }
            remove
            {
                FileDownloadFinishedHandler handler;
                FileDownloadFinishedHandler newHandler;
                do
                {
                    handler = this.fileDownloadFinished;
                    newHandler = (FileDownloadFinishedHandler)System.Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadFinished, newHandler, handler) != handler);
            }
        }

        /// <summary>
        /// Called when the FileDownloadFinished event fires.
        /// </summary>
        [ComVisible(false)]
        private void OnFileDownloadFinished(string fileName)
        {
            // Also raised on the worker thread, just before the file is saved.
            if (fileDownloadFinished != null)
            {
                fileDownloadFinished(fileName);
            }
        }

        private FileDownloadProgressChangedHandler fileDownloadProgressChanged;

        /// <summary>
        /// Raised when download .NET object progress changed.
        /// </summary>
        public event FileDownloadProgressChangedHandler FileDownloadProgressChanged
        {
            add
            {
                FileDownloadProgressChangedHandler handler;
                FileDownloadProgressChangedHandler newHandler;
                do
                {
                    handler = this.fileDownloadProgressChanged;
                    newHandler = (FileDownloadProgressChangedHandler)System.Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadProgressChanged, newHandler, handler) != handler);
            }
            remove
            {
                FileDownloadProgressChangedHandler handler;
                FileDownloadProgressChangedHandler newHandler;
                do
                {
                    handler = this.fileDownloadProgressChanged;
                    newHandler = (FileDownloadProgressChangedHandler)System.Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.fileDownloadProgressChanged, newHandler, handler) != handler);
            }
        }

        /// <summary>
        /// Called when the FileDownloadProgressChanged event fires.
        /// </summary>
        [ComVisible(false)]
        private void OnFileDownloadProgressChanged(string fileName, long bytesReceived, long totalBytesToReceive,
                                                   int progressPercentage)
        {
            // Called once per read on the worker thread, including the final zero-byte read.
            if (fileDownloadProgressChanged != null)
            {
                fileDownloadProgressChanged(fileName, bytesReceived, totalBytesToReceive, progressPercentage);
            }
        }

        /// <summary>
        /// Read only when Load starts the download, and by Print and Email. Setting it later does
        /// not reopen the document.
        /// </summary>
        private string webFileUrl;

        public string WebFileUrl
        {
            get { return webFileUrl; }
            set { webFileUrl = value; }
        }
        private string webFileName;

        public string WebFileName
        {
            get { return webFileName; }
            set { webFileName = value; }
        }
        /// <summary>
        /// Every failure in this control arrives here as a code and message. The codes are 1001 for
        /// an unreachable or missing URL, 1003 for unauthorized, 1004 for forbidden, 1005 for a
        /// response-stream error, 2000 for save or other failures, and 3000 for a viewer open
        /// failure.
        /// </summary>
        private ErrorHandler errorOccurred;

        /// <summary>
        /// Raised when an error occurs.
        /// </summary>
        public event ErrorHandler Error
        {
            add
            {
                ErrorHandler handler;
                ErrorHandler newHandler;
                do
                {
                    handler = this.errorOccurred;
                    newHandler = (ErrorHandler)System.Delegate.Combine(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.errorOccurred, newHandler, handler) != handler);
            }
            remove
            {
                ErrorHandler handler;
                ErrorHandler newHandler;
                do
                {
                    handler = this.errorOccurred;
                    newHandler = (ErrorHandler)System.Delegate.Remove(handler, value);
                }
                while (Interlocked.CompareExchange(ref this.errorOccurred, newHandler, handler) != handler);
            }
        }

        /// <summary>
        /// Called when the Error event fires.
        /// </summary>
        [ComVisible(false)]
        private void OnError(string errorCode, string errMessage)
        {
            // Also subscribed to DocumentProcessAx's OnError in Print and Email, so those errors
            // come through this same event.
            if (errorOccurred != null)
            {
                errorOccurred(errorCode, errMessage);
            }
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public void OpenAsync(string fileUrl, string fileName)
        {

            m_downloading = false;
            try
            {
                if (!m_downloading)
                {
                    OpenHandler handler = new OpenHandler(OpenWork);
                    m_downloading = true;
                    // BeginInvoke runs OpenWork on a thread-pool thread and returns at once.
                    // Exceptions inside OpenWork are handled there, so this catch only sees
                    // failures to start it.
                    handler.BeginInvoke(fileUrl, fileName, null, null);
                }
            }
            catch (Exception e)
            {
                OnError("2000", "Other Error:" + e.Message + e.StackTrace);
            }
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public void OpenWork(string fileUrl, string fileName)
        {
            try
            {
                m_hasError = false;
                OnFileDownloadStarted(fileName);
                // 创建 HttpWebRequest 对象
                HttpWebRequest myWebRequest = (HttpWebRequest)HttpWebRequest.Create(fileUrl);
                myWebRequest.Timeout = DEFAULT_TIMEOUT;
                //获取文件是否存在
                HttpWebResponse webResponse;
                try
                {
                    // GetResponse throws WebException for HTTP error statuses as well as for
                    // network failures.
                    webResponse = (HttpWebResponse)myWebRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    // An HTTP error still carries a response, so its status code goes on to the
                    // switch below. Only a failure with no response, such as a refused connection,
                    // ends here as 1001.
                    webResponse = ex.Response as HttpWebResponse;
                    if (webResponse == null)
                    {
                        OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                        return;
                    }
                }


                // Any status other than 200 stops the download. Statuses outside the three cases
                // close the response and return without raising Error.
                if (webResponse.StatusCode != HttpStatusCode.OK)
                {
                    switch (webResponse.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            OnError("1003", "Authorize failed.");
                            break;
                        case HttpStatusCode.Forbidden:
                            OnError("1004", "Forbidden to access");
                            break;
                        case HttpStatusCode.NotFound:
                            OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                            break;
                    }
                    webResponse.Close();
                    return;

                }

                // ContentLength is -1 when the server sends no length, which the progress formula
                // treats as unknown.
                long length = webResponse.ContentLength;

                Stream stream;
                try
                {
                    stream = webResponse.GetResponseStream();
                }
                catch (Exception e)
                {
                    OnError("1005", "Download Error:" + e.Message);
                    return;
                }
                long bytesReceived = 0;
                int bufferSize = BUFFER_SIZE;
                byte[] buf = new byte[bufferSize];
                int readsize = 0;

                // The whole body is held in memory before anything is written to disk.
                MemoryStream ms = new MemoryStream();
                stream.ReadTimeout = DEFAULT_TIMEOUT;
                try
                {
                    do
                    {
                        // Read may return fewer bytes than requested; a return of 0 means end of
                        // stream and ends the loop.
                        readsize = stream.Read(buf, 0, BUFFER_SIZE);
                        if (readsize > 0)
                        {
                            ms.Write(buf, 0, readsize);
                        }
                        bytesReceived += readsize;
                        // Multiplies before dividing to keep integer precision: 4096 of 10000
                        // bytes gives 409600 / 10000 = 40. The final zero-byte read still reports,
                        // repeating the last total. With an unknown length the percentage stays 0.
                        OnFileDownloadProgressChanged(fileName, bytesReceived, length, length > 0 ? (int)(100 * bytesReceived / length) : 0);
                    }

                    while (readsize > 0);


                }
                catch (Exception e)
                {
                    OnError("2000", "Download Error:" + e.Message);
                    ms.Close();
                    return;
                }
                finally
                {
                    // Runs on success and on a read failure, so the stream and the response are
                    // both closed before the file is saved.
                    stream.Close();
                    webResponse.Close();
                }
                // Fires before the save, so a later save or open failure still follows this event.
                OnFileDownloadFinished(fileName);
                // Both paths are made absolute so the prefix test compares like with like.
                string baseFolder = Path.GetFullPath(_temporaryFolder);
                // Path.Combine returns fileName itself when it is absolute, and GetFullPath
                // resolves .. segments, so either kind of name can land outside the temp folder.
                string localFilePath = Path.GetFullPath(Path.Combine(_temporaryFolder, fileName));
                // For example, with TEMP set to C:\T\, a name of ..\a.doc resolves to C:\a.doc,
                // fails this test and is rejected with 2000. A name of a.doc gives C:\T\a.doc and
                // passes.
                if (!localFilePath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                {
                    OnError("2000", "File Save Error: invalid file name \"" + fileName + "\".");
                    ms.Close();
                    return;
                }
                try
                {
                    // An existing file of the same name is overwritten.
                    File.WriteAllBytes(localFilePath, ms.ToArray());
                }
                catch (Exception e)
                {
                    OnError("2000", "File Save Error:" + e.Message);
                    return;
                }
                finally
                {
                    ms.Close();
                }
                try
                {
                    // WinForms controls, the hosted framer included, must be used on the thread
                    // that created them. Invoke marshals there, and the worker waits until the
                    // delegate returns.
                    Invoke(new MethodInvoker(delegate
                    {
                        // Closing first drops any document already shown before the new file
                        // opens.
                        axFramerMain.Close();
                        axFramerMain.Open(localFilePath, true, null, null, null);
                        axFramerMain.Activate();
                    }));
                }
                catch (Exception e)
                {
                    OnError("3000", "Error in OfficeViewerControl when Open Local File :" + e.Message);
                }

            }
            catch (Exception e)
            {
                // Catches anything not handled above, including a null or malformed URL rejected
                // by HttpWebRequest.Create.
                OnError("2000", "Other Error:" + e.Message + e.StackTrace);
            }
            finally
            {
                // Cleared on every exit path, including the early returns inside the try.
                m_downloading = false;
            }


          


        }
        public bool IsOk()
        {

            return true;

        }
        /// <summary>
        /// Creates a new DocumentProcessAx on each call and hands it the stored URL and name. Its
        /// errors are routed to this control's Error event.
        /// </summary>
        public void Print()
        {
            DocumentProcessAx documentProcess = new DocumentProcessAx();
            documentProcess.OnError += OnError;
            documentProcess.PrintAsync(WebFileUrl, WebFileName);
        }
        /// <summary>
        /// Works like Print, but starts an email and passes empty mail client settings.
        /// </summary>
        public void Email()
        {
            DocumentProcessAx documentProcess = new DocumentProcessAx();
            documentProcess.OnError += OnError;
            documentProcess.EmailAsync(WebFileUrl, WebFileName, "");
        }
        /// <summary>
        /// Sets pdwSupportedOptions to both flags (3) for every riid, including unknown ones. The
        /// enabled options depend on the interface group and on the matching flag field. For an
        /// unknown riid the method returns E_NOINTERFACE and leaves pdwEnabledOptions as passed in.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid,
           ref int pdwSupportedOptions,
           ref int pdwEnabledOptions)
        {
            int Rslt = E_FAIL;

            string strGUID = riid.ToString("B");
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (strGUID)
            {

                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    if (_fSafeForScripting == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    if (_fSafeForInitializing == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }

            return Rslt;

        }

        /// <summary>
        /// Accepts a request only when the enabled bits within the mask equal exactly the one flag
        /// for that interface group, and only while the matching flag field is true; otherwise the
        /// initial E_FAIL stands. For IDispatch, mask 3 with enabled 1 gives 1 and returns S_OK,
        /// while mask 3 with enabled 3 gives 3 and returns E_FAIL.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid,
          int dwOptionSetMask,
          int dwEnabledOptions)
        {
            int Rslt = E_FAIL;

            string strGUID = riid.ToString("B");
            switch (strGUID)
            {

                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) &&
                                            (_fSafeForScripting == true))
                        Rslt = S_OK;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) &&
                                            (_fSafeForInitializing == true))
                        Rslt = S_OK;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }

            return Rslt;

        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        static void KillExcelProcess(string processName)
        {
            Process[] processes =
                Process.GetProcessesByName(processName);
            foreach (Process theprocess in processes)
            {
                if (theprocess != null)
                {
                    theprocess.Kill();
                }
            }
        }

        [SecurityPermissionAttribute(SecurityAction.Demand)]
        static void KillExcelProcessByNames(params string[] processNames)
        {
            foreach (string processName in processNames)
            {
                KillExcelProcess(processName);
            }
        }
      
    }
}

/*
 * Exposes a COM control, registered under a ProgId, that lets a host script download documents
 * over HTTP, save them under the user's TEMP folder, and then either attach them to an Outlook
 * mail or hand them to PdfPrintDocument for printing. Email jobs run on a worker thread started
 * through delegate BeginInvoke, while printing runs on the caller's thread. Each worker follows
 * one path: a request with a five-minute timeout, non-OK statuses mapped to error codes, the body
 * copied into memory while progress events fire, a check that the target path stays inside TEMP,
 * the file write, then the mail or print step. Workers report progress and failures through events
 * rather than return values, and m_request holds the latest request so CancelAction can abort it.
 * IObjectSafety reports the control as safe for scripting and for initialization on the listed
 * interfaces.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

namespace LormeLin
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface, so scripts reach members only through
    /// IDocumentProcessAx, and the events a host can sink are matched by name to the methods of
    /// IDocumentProcessAxEvents.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IDocumentProcessAxEvents))]
    [ComDefaultInterface(typeof(IDocumentProcessAx))]
    [ProgId("DocumentAx.DocumentProcessAx")]
    [Guid("D87FF4A2-B046-4B32-A65F-C91F5A3B48CD")]
    [ComVisible(true)]
    public class DocumentProcessAx : IDocumentProcessAx, IObjectSafety
    {
        /// <summary>
        /// Delegate types for the events declared at the end of the class; their signatures fix the
        /// arguments the COM host receives, e.g. progress carries bytes received, total bytes and a
        /// 0-100 percentage.
        /// </summary>
        public delegate void FileDownloadStarted(string fileName);
        public delegate void FileDownloadFinished(string fileName);
        public delegate void FileDownloadProgressChanged(string fileName, long bytesReceived, long totalBytesToReceive, int progressPercentage);
        public delegate void EmailClientOpenStarted();
        public delegate void EmailClientOpenFinished();
        public delegate void PrintStarted(string fileName);
        public delegate void PrintFinished(string fileName);
        public delegate void PagePrint(string fileName, int pageIndex, int pageCount);
        public delegate void ErrorHandler(string errorCode, string errMessage);
        /// <summary>
        /// EmailHandler and EmailBatchHandler match EmailWork and EmailBatchWork so those methods
        /// can be started asynchronously with BeginInvoke.
        /// </summary>
        public delegate void EmailHandler(string fileUrl, string fileName, string mailClientSettings);
        public delegate void EmailBatchHandler(string docUrl, string fileNames, string fileTypes, string mailClientSettings);
        public delegate void PrintHandler(string fileUrl, string fileName, string printSettings);
        public delegate void Debug(string message);
        /// <summary>
        /// Read chunk used for email downloads when the settings give no positive BufferSize;
        /// PrintWork asks for this many bytes per Read call.
        /// </summary>
        private const int BUFFER_SIZE = 4096;
        /// <summary>
        /// Milliseconds (five minutes), used both as the request timeout for getting the response
        /// and as the read timeout on the response stream.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 300000;
        /// <summary>
        /// Print form from the latest PrintWork call; it is disposed and replaced on each print, so
        /// only one instance is held.
        /// </summary>
        private PdfPrintDocument pdfdocument;
        /// <summary>
        /// Most recent request started by any worker, shared so CancelAction can abort it; when
        /// jobs overlap, only the latest one is reachable.
        /// </summary>
        private HttpWebRequest m_request;

        /// <summary>
        /// Set when an email job is launched and cleared in the finally block of each worker.
        /// </summary>
        protected bool m_downloading = false;
        protected bool m_hasError = false;
        /// <summary>
        /// Orientation that printDocument_QueryPageSettings applies to each page it is asked about.
        /// </summary>
        protected bool m_Landscape = false;
        /// <summary>
        /// Page total reported with every OnPagePrint; m_printPage below is incremented before each
        /// report, so the first page arrives as 1.
        /// </summary>
        protected int m_printPageCount = 1;
        protected int m_printPage = 0;
        protected string m_fileName = "";

        /// <summary>
        /// Every downloaded file is written under this folder, read from the TEMP environment
        /// variable with a backslash appended so names can be joined directly; IsInTemporaryFolder
        /// checks each final path against it.
        /// </summary>
        private readonly string _temporaryFolder = Environment.GetEnvironmentVariable("TEMP") + "\\";

        #region IObjectSafety
        /// <summary>
        /// Interface IDs written in the braced lowercase form that Guid.ToString("B") produces, so
        /// the switch statements can compare the strings exactly.
        /// </summary>
        private const string _IID_IDispatch = "{00020400-0000-0000-c000-000000000046}";
        private const string _IID_IDispatchEx = "{a6ef9860-c720-11d0-9337-00a0c90dcaa9}";
        private const string _IID_IPersistStorage = "{0000010a-0000-0000-c000-000000000046}";
        private const string _IID_IPersistStream = "{00000109-0000-0000-c000-000000000046}";
        private const string _IID_IPersistPropertyBag = "{37d84f60-42cb-11ce-8135-00aa004bb851}";

        /// <summary>
        /// IObjectSafety bit flags: one covers calls from scripts, the other covers initialization
        /// from persisted data.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        /// <summary>
        /// Raw HRESULT values, returned directly because both IObjectSafety methods return int.
        /// </summary>
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005); // -2147467259
        private const int E_NOINTERFACE = unchecked((int)0x80004002); // -2147467262 

        /// <summary>
        /// Both stay true, so each query for a listed interface reports its flag enabled and each
        /// matching Set request succeeds.
        /// </summary>
        private bool _fSafeForScripting = true;
        private bool _fSafeForInitializing = true;

        /// <summary>
        /// Answers the host's safety query: supported options hold both flags, the enabled options
        /// hold the scripting flag for the dispatch interfaces or the data flag for the persistence
        /// interfaces, and any other interface yields E_NOINTERFACE with pdwEnabledOptions left as
        /// passed in.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions)
        {

            int Rslt = E_FAIL;

            string strGUID = riid.ToString("B");
            // Assigned before the switch, so an unknown interface also gets both supported bits
            // back.
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0x0;
                    if (_fSafeForScripting == true)
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0x0;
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
        /// Accepts a request only when the masked enabled bits equal exactly the one flag that fits
        /// the interface: for IDispatch, mask 3 with options 1 gives 1 and returns S_OK, while
        /// options 3 gives 3 and returns E_FAIL. Nothing is stored, since the flags are fixed.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            int Rslt = E_FAIL;

            string strGUID = riid.ToString("B");
            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) && (_fSafeForScripting == true))
                        Rslt = S_OK;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) && (_fSafeForInitializing == true))
                        Rslt = S_OK;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;
        }
        #endregion

        #region  interface implement
        /// <summary>
        /// Fixed version string reported to the host script.
        /// </summary>
        [ComVisible(true)]
        public string Version
        {
            get
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Returns a JSON array of printer names with the default printer first, then every
        /// installed printer except that one; e.g. default B with installed A, B, C gives
        /// ["B","A","C"].
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public string GetLocalPrints()
        {

            using (var pd = new System.Drawing.Printing.PrintDocument())
            {
                var localPrintsList = new List<string>();
                var printerSettings = new PrinterSettings();
                // A newly created PrinterSettings names the system default printer.
                String strDefaultPrinter = printerSettings.PrinterName;
                localPrintsList.Add(strDefaultPrinter);
                foreach (string fPrinterName in PrinterSettings.InstalledPrinters)
                {
                    if (strDefaultPrinter != fPrinterName)
                        localPrintsList.Add(fPrinterName);
                }
                // Serialized with Newtonsoft so script callers receive one plain string.
                return Newtonsoft.Json.JsonConvert.SerializeObject(localPrintsList.ToArray());
            }
        }

        /// <summary>
        /// Lists paper names as a JSON array in the order the driver reports them; a newly created
        /// PrintDocument's settings point at the default printer.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand)]
        public string GetPaperSizes()
        {
            using (var pd = new System.Drawing.Printing.PrintDocument())
            {
                List<string> paperSizeList = new List<string>();
                for (int i = 0; i < pd.PrinterSettings.PaperSizes.Count; i++)
                {
                    paperSizeList.Add(pd.PrinterSettings.PaperSizes[i].PaperName);
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(paperSizeList.ToArray());
            }

        }

        /// <summary>
        /// Reads IsDebug from the JSON mail settings and treats any parse failure as false.
        /// </summary>
        private bool IsDebug(string mailClientSettings)
        {
            bool isDebug = false;
            try
            {
                isDebug = GetEmailSettingForString(mailClientSettings).IsDebug;
            }
            catch
            {

            }
            return isDebug;
        }

        /// <summary>
        /// Starts EmailWork on a thread-pool thread via BeginInvoke and returns at once; results
        /// arrive through events raised on that worker thread, and only a failure to start the call
        /// is reported here, as code 2000.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public void EmailAsync(string fileUrl, string fileName, string mailClientSettings)
        {
            m_downloading = false;
            try
            {
                if (!m_downloading)
                {
                    EmailHandler handler = new EmailHandler(EmailWork);
                    m_downloading = true;
                    handler.BeginInvoke(fileUrl, fileName, mailClientSettings, null, null);
                }
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError("2000", "Other Error:" + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same launch pattern as EmailAsync, running EmailBatchWork in the background.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public void EmailBatchAsync(string docUrl, string fileNames, string fileTypes, string mailClientSettings)
        {
            m_downloading = false;
            try
            {
                if (!m_downloading)
                {
                    EmailBatchHandler handler = new EmailBatchHandler(EmailBatchWork);
                    m_downloading = true;
                    handler.BeginInvoke(docUrl, fileNames, fileTypes, mailClientSettings, null, null);
                }
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError("2000", "Other Error:" + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Downloads each listed document to TEMP and attaches it to one Outlook mail item created
        /// for the first saved file. URL or status errors skip only that file, while stream, save,
        /// Outlook or client-type errors end the whole batch.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public void EmailBatchWork(string docUrl, string fileNames, string fileTypes, string mailClientSettings)
        {
            EmailSetting setting = null;
            // Text after the first '&' in docUrl is kept and appended to every file URL; e.g.
            // "base/&r=1" gives base "base/" and rangeString "r=1", and any further '&' parts are
            // dropped.
            string[] splits = docUrl.Split(new char[] { '&' });
            string rangeString = null;
            docUrl = splits[0];
            if (splits.Length > 1)
            {
                rangeString = splits[1];
            }
            try
            {
                // Unparsable or null settings fall back to a default EmailSetting so the downloads
                // still run.
                setting = GetEmailSettingForString(mailClientSettings);
            }
            catch (Exception)
            {
                setting = new EmailSetting();
            }
            try
            {
                // Names and types are parallel '|'-separated lists matched by index; a type list
                // shorter than the name list throws IndexOutOfRangeException, which the outer
                // catch reports as code 2000.
                String[] flist = fileNames.Split(new char[] { '|' });
                String[] typelist = fileTypes.Split(new char[] { '|' });
                // Declared outside the loop so later files join the mail item opened for the first
                // one.
                Microsoft.Office.Interop.Outlook.Application oApp = null;
                Microsoft.Office.Interop.Outlook.MailItem oMailItem = null;
                int mailCounter = 0;
                for (int n = 0; n < flist.Length; n++)
                {
                    String tempurl;
                    String file;
                    // The type picks the server file prefix. Name "42" with type "pdf" gives file
                    // "docsp_42.pdf" and URL base + "docs/docsp_42.pdf?RangeType=0"; Office types
                    // use officedoc_ and any other type uses docimg_ with a lowercased extension.
                    // Matching ignores case through ToUpper, but the first two branches keep the
                    // extension's case.
                    if (typelist[n].ToUpper() == "PDF" || typelist[n].ToUpper() == "TIF" || typelist[n].ToUpper() == "TIFF")
                    {
                        file = "docsp_" + flist[n] + "." + typelist[n];
                        tempurl = docUrl + "docs/docsp_" + flist[n] + "." + typelist[n] + "?RangeType=0";
                    }
                    else if (typelist[n].ToUpper() == "PPT" || typelist[n].ToUpper() == "PPTX" || typelist[n].ToUpper() == "XLS" || typelist[n].ToUpper() == "XLSX" || typelist[n].ToUpper() == "DOC" || typelist[n].ToUpper() == "DOCX")
                    {
                        file = "officedoc_" + flist[n] + "." + typelist[n];
                        tempurl = docUrl + "docs/officedoc_" + flist[n] + "." + typelist[n];
                    }
                    else
                    {
                        file = "docimg_" + flist[n] + "." + typelist[n].ToLower();
                        tempurl = docUrl + "docs/docimg_" + flist[n] + "." + typelist[n].ToLower();
                    }

                    m_hasError = false;
                    if (OnFileDownloadStarted != null)
                        OnFileDownloadStarted(file);

                    // With rangeString "r=1", the PDF URL from the example becomes
                    // "...docsp_42.pdf?RangeType=0&r=1".
                    if (rangeString != null)
                    {
                        tempurl = tempurl + "&" + rangeString;
                    }


                    HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(tempurl);
                    httpReq.Timeout = DEFAULT_TIMEOUT;
                    // Stored so CancelAction aborts this file's request.
                    m_request = httpReq;

                    HttpWebResponse httpRes;
                    try
                    {
                        httpRes = (HttpWebResponse)httpReq.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        // A WebException that carries an HTTP response, such as a 404, is handled
                        // by the status switch below; with no response at all (name resolution
                        // failure, timeout, abort) the file is reported as 1001 and skipped.
                        httpRes = ex.Response as HttpWebResponse;
                        if (httpRes == null)
                        {
                            if (OnError != null)
                                OnError("1001", "url \"" + tempurl + "\" not existed or can not access.");
                            continue;
                        }
                    }
                    if (httpRes.StatusCode != HttpStatusCode.OK)
                    {
                        // Only 401, 403 and 404 raise an error event; any other non-OK status
                        // skips the file without one.
                        switch (httpRes.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                if (OnError != null)
                                    OnError("1003", "Authorize failed.");
                                break;
                            case HttpStatusCode.Forbidden:
                                if (OnError != null)
                                    OnError("1004", "Forbidden to access");
                                break;
                            case HttpStatusCode.NotFound:
                                if (OnError != null)
                                    OnError("1001", "url \"" + tempurl + "\" not existed or can not access.");
                                break;
                        }
                        httpRes.Close();
                        continue;
                    }
                    // ContentLength is -1 when the server sends no length, which keeps the
                    // reported percentage at 0.
                    long totalBytes = httpRes.ContentLength;
                    Stream stream;
                    try
                    {
                        stream = httpRes.GetResponseStream();
                    }
                    catch (Exception ex)
                    {
                        if (OnError != null)
                            OnError("1005", "Download Error:" + ex.Message);
                        // Returning here ends the batch; the outer finally block still clears
                        // m_downloading.
                        return;
                    }
                    long recBytes = 0;
                    int bufferSize = BUFFER_SIZE;
                    // A positive BufferSize from the settings overrides the 4096-byte default.
                    if (setting.BufferSize > 0)
                        bufferSize = setting.BufferSize;

                    byte[] buffer = new byte[bufferSize];
                    int readCount = 0;
                    var memoryStream = new MemoryStream();
                    stream.ReadTimeout = DEFAULT_TIMEOUT;
                    try
                    {
                        // Reads until Read returns 0, buffering the whole body in memory; progress
                        // fires after every read, including the final zero-length one. Example:
                        // 2048 of 8192 bytes gives 100*2048/8192 = 25, computed in long so large
                        // sizes do not overflow before the division.
                        do
                        {
                            readCount = stream.Read(buffer, 0, bufferSize);
                            if (readCount > 0)
                            {
                                memoryStream.Write(buffer, 0, readCount);
                            }
                            recBytes = recBytes + readCount;
                            if (OnFileDownloadProgressChanged != null)
                            {
                                OnFileDownloadProgressChanged(file, recBytes, totalBytes, totalBytes > 0 ? (int)(100 * recBytes / totalBytes) : 0);
                            }
                        } while (readCount > 0);
                    }
                    catch (Exception ex)
                    {
                        if (OnError != null)
                            OnError("2000", "Download Error:" + ex.Message);
                        memoryStream.Close();
                        return;
                    }
                    finally
                    {
                        // Runs on success and on failure, releasing the connection before the file
                        // is written.
                        stream.Close();
                        httpRes.Close();
                    }
                    if (OnFileDownloadFinished != null)
                        OnFileDownloadFinished(file);

                    // Path.Combine returns the second argument unchanged when it is rooted, and
                    // ".." segments stay in the string until GetFullPath resolves them, which is
                    // why the containment check follows.
                    String filePath = Path.Combine(_temporaryFolder, file);

                    // A name that resolves outside TEMP ends the whole batch, not just this file.
                    if (!IsInTemporaryFolder(filePath))
                    {
                        if (OnError != null)
                            OnError("2000", "File Save Error: invalid file name \"" + file + "\".");
                        memoryStream.Close();
                        return;
                    }

                    try
                    {
                        // Overwrites any file of the same name left by an earlier run.
                        File.WriteAllBytes(filePath, memoryStream.ToArray());
                    }
                    catch (Exception ex)
                    {
                        if (OnError != null)
                            OnError("2000", "File Save Error:" + ex.Message);
                        return;
                    }
                    finally
                    {
                        memoryStream.Close();
                    }
                    if (OnEmailClientOpenStarted != null)
                        OnEmailClientOpenStarted();


                    // Counts saved files, not list positions, so the mail item is created for the
                    // first file that downloads successfully even when earlier ones were skipped.
                    mailCounter = mailCounter + 1;
                    if (mailCounter == 1)
                    {
                        // Only "outlook" is recognised, compared without case; a null
                        // EmailClientType throws and is reported as 2000 by the outer catch.
                        switch (setting.EmailClientType.ToLower())
                        {
                            case "outlook":
                                try
                                {
                                    oApp = new Microsoft.Office.Interop.Outlook.Application();
                                    // Creates the Outlook application object through COM interop;
                                    // any failure here ends the batch with code 0101.
                                    oMailItem = (Microsoft.Office.Interop.Outlook.MailItem)oApp.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

                                }
                                catch (Exception ex)
                                {
                                    if (OnError != null)
                                        OnError("0101", "Open Outlook failed:" + ex.Message);
                                    return;
                                }

                                if (oMailItem != null)
                                {
                                    // Attached by value at position 1 with the saved name as
                                    // display name, then shown to the user rather than sent.
                                    oMailItem.Attachments.Add(filePath, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, file);
                                    oMailItem.Display(null);
                                }
                                break;
                            default:
                                if (OnError != null)
                                    OnError("0101", "Unknow email client:" + setting.EmailClientType);
                                return;
                        }
                    }
                    else
                    {
                        // Later files go into the same mail item and Display is called again; when
                        // no mail item was created, the file stays in TEMP unattached.
                        if (oMailItem != null)
                        {
                            oMailItem.Attachments.Add(filePath, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, file);
                            oMailItem.Display(null);
                        }

                    }

                }
                // Raised once after the loop, even if some files were skipped.
                if (OnEmailClientOpenFinished != null)
                    OnEmailClientOpenFinished();
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError("2000", "Other Error:" + ex.Message + ex.StackTrace);
            }
            finally
            {
                // Clears the flag however the batch ends, including the early returns.
                m_downloading = false;
            }
        }

        /// <summary>
        /// Single-file form of the batch path: fileUrl is used as given, fileName names both the
        /// TEMP file and the attachment, and every failure ends the job after one error event.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public void EmailWork(string fileUrl, string fileName, string mailClientSettings)
        {
            EmailSetting setting = null;
            try
            {
                setting = GetEmailSettingForString(mailClientSettings);
            }
            catch (Exception)
            {
                setting = new EmailSetting();
            }
            try
            {
                m_hasError = false;
                if (OnFileDownloadStarted != null)
                    OnFileDownloadStarted(fileName);
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(fileUrl);
                httpReq.Timeout = DEFAULT_TIMEOUT;
                // Stored so CancelAction can abort this download.
                m_request = httpReq;
                HttpWebResponse httpRes;
                try
                {
                    httpRes = (HttpWebResponse)httpReq.GetResponse();
                }
                catch (WebException ex)
                {
                    httpRes = ex.Response as HttpWebResponse;
                    if (httpRes == null)
                    {
                        if (OnError != null)
                            OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                        // Unlike the batch, an unreachable URL ends the job here.
                        return;
                    }
                }
                if (httpRes.StatusCode != HttpStatusCode.OK)
                {
                    switch (httpRes.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            if (OnError != null)
                                OnError("1003", "Authorize failed.");
                            break;
                        case HttpStatusCode.Forbidden:
                            if (OnError != null)
                                OnError("1004", "Forbidden to access");
                            break;
                        case HttpStatusCode.NotFound:
                            if (OnError != null)
                                OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                            break;
                    }
                    httpRes.Close();
                    return;
                }
                long totalBytes = httpRes.ContentLength;
                Stream stream;
                try
                {
                    stream = httpRes.GetResponseStream();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("1005", "Download Error:" + ex.Message);
                    return;
                }
                long recBytes = 0;
                int bufferSize = BUFFER_SIZE;
                if (setting.BufferSize > 0)
                    bufferSize = setting.BufferSize;

                byte[] buffer = new byte[bufferSize];
                int readCount = 0;
                var memoryStream = new MemoryStream();
                stream.ReadTimeout = DEFAULT_TIMEOUT;
                try
                {
                    do
                    {
                        readCount = stream.Read(buffer, 0, bufferSize);
                        if (readCount > 0)
                        {
                            memoryStream.Write(buffer, 0, readCount);
                        }
                        recBytes = recBytes + readCount;
                        if (OnFileDownloadProgressChanged != null)
                        {
                            OnFileDownloadProgressChanged(fileName, recBytes, totalBytes, totalBytes > 0 ? (int)(100 * recBytes / totalBytes) : 0);
                        }
                    } while (readCount > 0);
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "Download Error:" + ex.Message);
                    memoryStream.Close();
                    return;
                }
                finally
                {
                    stream.Close();
                    httpRes.Close();
                }
                if (OnFileDownloadFinished != null)
                    OnFileDownloadFinished(fileName);

                // fileName comes straight from the caller, so the check below is what keeps the
                // write inside TEMP; e.g. "..\a.pdf" resolves to TEMP's parent and is rejected.
                String filePath = Path.Combine(_temporaryFolder, fileName);

                if (!IsInTemporaryFolder(filePath))
                {
                    if (OnError != null)
                        OnError("2000", "File Save Error: invalid file name \"" + fileName + "\".");
                    memoryStream.Close();
                    return;
                }

                try
                {
                    File.WriteAllBytes(filePath, memoryStream.ToArray());
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "File Save Error:" + ex.Message);
                    return;
                }
                finally
                {
                    memoryStream.Close();
                }
                if (OnEmailClientOpenStarted != null)
                    OnEmailClientOpenStarted();

                // Unlike the batch, each call creates its own Outlook application object and mail
                // item.
                switch (setting.EmailClientType.ToLower())
                {
                    case "outlook":
                        Microsoft.Office.Interop.Outlook.Application oApp = null;
                        Microsoft.Office.Interop.Outlook.MailItem oMailItem = null;
                        try
                        {
                            oApp = new Microsoft.Office.Interop.Outlook.Application();
                            oMailItem = (Microsoft.Office.Interop.Outlook.MailItem)oApp.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

                        }
                        catch (Exception ex)
                        {
                            if (OnError != null)
                                OnError("0101", "Open Outlook failed:" + ex.Message);
                            return;
                        }

                        if (oMailItem != null)
                        {
                            oMailItem.Attachments.Add(filePath, Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, 1, fileName);
                            oMailItem.Display(null);
                        }
                        break;
                    default:
                        if (OnError != null)
                            OnError("0101", "Unknow email client:" + setting.EmailClientType);
                        return;
                }

                if (OnEmailClientOpenFinished != null)
                    OnEmailClientOpenFinished();
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError("2000", "Other Error:" + ex.Message + ex.StackTrace);
            }
            finally
            {
                m_downloading = false;
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests a prefix match that ignores case; the
        /// appended separator makes a sibling folder such as TEMP2 fail the test.
        /// </summary>
        private bool IsInTemporaryFolder(string filePath)
        {
            string baseFolder = Path.GetFullPath(_temporaryFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses JSON into EmailSetting; JSON "null" or an empty string yields null and is
        /// replaced by a default instance, while malformed JSON or a null argument throws, which
        /// every caller catches.
        /// </summary>
        private EmailSetting GetEmailSettingForString(string emailSettingString)
        {
            var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<EmailSetting>(emailSettingString);
            return settings ?? new EmailSetting();
        }

        /// <summary>
        /// Calls PrintWork on the calling thread, so the host waits for the download and print
        /// call, and all events fire on that thread.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        public void PrintAsync(string fileUrl, string fileName)
        {
            this.PrintWork(fileUrl, fileName);
        }

        /// <summary>
        /// Aborts the request stored by the latest worker. Before the response arrives, GetResponse
        /// then throws with no response (code 1001); during the body read it surfaces as a Download
        /// Error (2000). Once the download is done, it does not stop saving, mailing or printing.
        /// </summary>
        public void CancelAction()
        {
            if (m_request != null)
                m_request.Abort();
        }
        [SecurityPermission(SecurityAction.Demand)]
        public void PrintWork(string fileUrl, string fileName)
        {
            try
            {
                m_hasError = false;
                if (OnFileDownloadStarted != null)
                    OnFileDownloadStarted(fileName);
                HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(fileUrl);
                httpReq.Timeout = DEFAULT_TIMEOUT;
                // Stored so CancelAction can abort this download.
                m_request = httpReq;
                HttpWebResponse httpRes;
                try
                {
                    httpRes = (HttpWebResponse)httpReq.GetResponse();
                }
                catch (WebException ex)
                {
                    httpRes = ex.Response as HttpWebResponse;
                    if (httpRes == null)
                    {
                        if (OnError != null)
                            OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                        return;
                    }
                }
                if (httpRes.StatusCode != HttpStatusCode.OK)
                {
                    switch (httpRes.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            if (OnError != null)
                                OnError("1003", "Authorize failed.");
                            break;
                        case HttpStatusCode.Forbidden:
                            if (OnError != null)
                                OnError("1004", "Forbidden to access");
                            break;
                        case HttpStatusCode.NotFound:
                            if (OnError != null)
                                OnError("1001", "url \"" + fileUrl + "\" not existed or can not access.");
                            break;
                    }
                    httpRes.Close();
                    return;
                }
                long totalBytes = httpRes.ContentLength;
                Stream stream;
                try
                {
                    stream = httpRes.GetResponseStream();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "Download Error:" + ex.Message);
                    return;
                }
                long recBytes = 0;
                int bufferSize = 9000;

                byte[] buffer = new byte[bufferSize];
                int readCount = 0;
                var memoryStream = new MemoryStream();
                stream.ReadTimeout = DEFAULT_TIMEOUT;
                try
                {
                    do
                    {
                        readCount = stream.Read(buffer, 0, BUFFER_SIZE);
                        if (readCount > 0)
                        {
                            memoryStream.Write(buffer, 0, readCount);
                        }
                        recBytes = recBytes + readCount;
                        if (OnFileDownloadProgressChanged != null)
                        {
                            OnFileDownloadProgressChanged(fileName, recBytes, totalBytes, totalBytes > 0 ? (int)(100 * recBytes / totalBytes) : 0);
                        }
                    } while (readCount > 0);
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "Download Error:" + ex.Message);
                    memoryStream.Close();
                    return;
                }
                finally
                {
                    stream.Close();
                    httpRes.Close();
                }
                if (OnFileDownloadFinished != null)
                    OnFileDownloadFinished(fileName);
                try
                {
                    byte[] asOutByte = memoryStream.ToArray();
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "File Save Error:" + ex.Message);
                    return;
                }
                if (OnPrintStarted != null)
                    OnPrintStarted(fileName);
                // The name before renaming is kept for OnPrintFinished, so the host sees the name
                // it passed in.
                string printedFileName = fileName;

                // ".tiff" must be replaced before ".tif": the other order would turn "a.tiff" into
                // "a.pdff". Replace is case-sensitive and changes every occurrence in the name.
                fileName = fileName.Replace(".tiff", ".pdf");
                fileName = fileName.Replace(".tif", ".pdf");


                String filePath = Path.Combine(_temporaryFolder, fileName);
                #region delete old temp print files
                // Removes TEMP files whose names contain docspb_ or docsps_; the first failure,
                // such as a file still open, stops the cleanup without an event and printing
                // continues.
                try
                {
                    DirectoryInfo info = new DirectoryInfo(_temporaryFolder);
                    FileInfo[] filesTiff = info.GetFiles("*docspb_*");
                    foreach (FileInfo file in filesTiff)
                    {
                        File.Delete(file.FullName);
                    }
                    FileInfo[] filesPdfImg = info.GetFiles("*docsps_*");
                    foreach (FileInfo file in filesPdfImg)
                    {
                        File.Delete(file.FullName);
                    }
                }
                catch (Exception)
                {

                }
                #endregion

                // Prefixes a 14-digit timestamp with one-second resolution, so repeated prints of
                // one name get separate files unless they fall in the same second, in which case
                // the earlier file is overwritten.
                fileName = DateTime.Now.ToString("yyyyMMddhhmmss") + fileName;
                filePath = Path.Combine(_temporaryFolder, fileName);

                if (!IsInTemporaryFolder(filePath))
                {
                    if (OnError != null)
                        OnError("2000", "File Save Error: invalid file name \"" + fileName + "\".");
                    memoryStream.Close();
                    return;
                }

                try
                {
                    File.WriteAllBytes(filePath, memoryStream.ToArray());
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError("2000", "File Save Error:" + ex.Message);
                    return;
                }
                finally
                {
                    memoryStream.Close();
                }
                {
                    //Release a form
                    try
                    {
                        // The shared static browser and the previous form are disposed first, so
                        // each print starts with one fresh form.
                        if (PdfPrintDocument.webBrowser1 != null)
                        {
                            PdfPrintDocument.webBrowser1.Dispose();
                            PdfPrintDocument.webBrowser1 = null;
                        }
                        if (pdfdocument != null)
                        {
                            pdfdocument.Dispose();
                            pdfdocument = null;
                        }

                        pdfdocument = new PdfPrintDocument();
                        pdfdocument.InitializeComponent();
                        // Handed the saved file path; OnPrintFinished fires only after DoFilePrint
                        // returns without throwing.
                        pdfdocument.DoFilePrint(true, filePath);
                        if (OnPrintFinished != null)
                            OnPrintFinished(printedFileName);
                    }
                    catch (Exception ex)
                    {
                        // When PdfPrintDocument.showprintwindow() returns true, the error says an
                        // earlier print window is still open; otherwise the exception message is
                        // passed on.
                        if (PdfPrintDocument.showprintwindow())
                        {
                            OnError("2000", "Previous Print Window is not Closed!");
                        }
                        else
                        {
                            OnError("2000", ex.Message);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError("2000", "Other Error:" + ex.Message + ex.StackTrace);
            }
            finally
            {
                m_downloading = false;
            }
        }
        /// <summary>
        /// Applies m_Landscape both to the page being queried and to the printer's default page
        /// settings.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        private void printDocument_QueryPageSettings(object sender, System.Drawing.Printing.QueryPageSettingsEventArgs e)
        {
            e.PageSettings.PrinterSettings.DefaultPageSettings.Landscape = m_Landscape;
            e.PageSettings.Landscape = m_Landscape;
        }
        /// <summary>
        /// Advances the page counter, then reports it with m_fileName and m_printPageCount; nothing
        /// here resets the counter, so it must be set back to 0 before a new job for page numbers
        /// to start at 1.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand)]
        private void printDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            m_printPage++;
            if (OnPagePrint != null)
                OnPagePrint(m_fileName, m_printPage, m_printPageCount);

        }

        /// <summary>
        /// Unlike GetEmailSettingForString, returns null for JSON "null" or an empty string, with
        /// no default substitute.
        /// </summary>
        private PrintSetting GetPrintSettingForString(string printSettingString)
        {
            var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintSetting>(printSettingString);
            return settings;
        }
        #endregion
        #region events
        /// <summary>
        /// Raised from whichever thread runs the work: a thread-pool thread for email jobs, the
        /// caller's thread for printing.
        /// </summary>
        public event FileDownloadStarted OnFileDownloadStarted;
        public event FileDownloadFinished OnFileDownloadFinished;
        public event FileDownloadProgressChanged OnFileDownloadProgressChanged;
        public event EmailClientOpenStarted OnEmailClientOpenStarted;
        public event EmailClientOpenFinished OnEmailClientOpenFinished;
        public event PrintStarted OnPrintStarted;
        public event PrintFinished OnPrintFinished;
        public event PagePrint OnPagePrint;
        /// <summary>
        /// Error codes used: 1001 unreachable or not found, 1003 unauthorized, 1004 forbidden, 1005
        /// email response stream failure, 0101 Outlook or client-type problems, 2000 everything
        /// else.
        /// </summary>
        public event ErrorHandler OnError;
        public event Debug OnDebug;
        #endregion
    }
}

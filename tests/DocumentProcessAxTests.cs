/*
 * Checks the document processing control against a local HTTP server, a per-test TEMP folder and
 * the captured standard output. Each test registers the files to serve, calls one control method,
 * waits with Until where the work finishes later, and then asserts on the recorded events, the
 * requested paths, the saved files and the "Mail:" lines. Printing is checked through the PDF
 * files that CUPS writes, and the last test checks which safety options both controls report to
 * the IObjectSafety caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace LormeLin.Tests
{
    /// <summary>
    /// Inheriting TestHost gives each test a new instance, so every test gets its own server, TEMP
    /// folder and event list.
    /// </summary>
    public class DocumentProcessAxTests : TestHost
    {
        /// <summary>
        /// A minimal one-page PDF that the tests serve under several names and extensions; it is
        /// internal so that other tests can reuse it.
        /// </summary>
        internal static readonly byte[] Pdf = Encoding.ASCII.GetBytes(
            "%PDF-1.1\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

        /// <summary>
        /// Only the events listed here are recorded, so OnDebug and OnPagePrint never appear in
        /// Events. Progress keeps only the name and percent, so "progress report.pdf 100" can be
        /// matched as text.
        /// </summary>
        private DocumentProcessAx Control()
        {
            var control = new DocumentProcessAx();
            control.OnFileDownloadStarted += name => Record("started", name);
            control.OnFileDownloadProgressChanged += (name, received, total, percent) => Record("progress", name, percent);
            control.OnFileDownloadFinished += name => Record("finished", name);
            control.OnEmailClientOpenStarted += () => Record("mailStarted");
            control.OnEmailClientOpenFinished += () => Record("mailFinished");
            control.OnPrintStarted += name => Record("printStarted", name);
            control.OnPrintFinished += name => Record("printFinished", name);
            control.OnError += (code, message) => Record("error", code, message);
            return control;
        }

        [Fact]
        public void GetLocalPrintsListsTheDefaultPrinterFirst()
        {
            // The test expects a JSON array with "PDF", the machine's default printer, as its
            // first entry.
            string[] printers = JsonConvert.DeserializeObject<string[]>(Control().GetLocalPrints());
            Assert.Equal("PDF", printers[0]);
            // Distinct keeps order, so this equality also fails on any repeated printer name.
            Assert.Equal(printers.Distinct(), printers);
        }

        [Fact]
        public void GetPaperSizesListsThePapersOfTheDefaultPrinter()
        {
            string[] papers = JsonConvert.DeserializeObject<string[]>(Control().GetPaperSizes());
            Assert.Contains("A4", papers);
            Assert.Contains("US Letter", papers);
        }

        [Fact]
        public void EmailAsyncSavesTheDownloadAndAttachesItToANewMail()
        {
            Files["/files/report.pdf"] = Pdf;
            // The settings ask for a 64-byte read buffer, which sets how many progress events the
            // download raises.
            Control().EmailAsync(Url + "files/report.pdf", "report.pdf", "{\"BufferSize\":64}");
            Until(() => HasEvent("mailFinished"));
            Assert.Equal(Pdf, File.ReadAllBytes(Path.Combine(Temp, "report.pdf")));
            // The test expects the integer quotient plus two: a 200-byte body would give 200 / 64
            // = 3, and 3 + 2 = 5 progress events.
            Assert.Equal(Pdf.Length / 64 + 2, Events.Count(e => e.StartsWith("progress report.pdf")));
            Assert.True(HasEvent("progress report.pdf 100"));
            // "Mail: name (source, N bytes)" is the line that MailItem.Display writes for each
            // attachment.
            Assert.Contains("Mail: report.pdf (", Output);
            Assert.Contains(", " + Pdf.Length + " bytes)", Output);
        }

        /// <summary>
        /// Empty and malformed settings must fall back to Outlook without an error, while an
        /// unknown client type must raise 0101 and send no mail.
        /// </summary>
        [Theory]
        [InlineData("", null)]
        [InlineData("{not json", null)]
        [InlineData("{\"EmailClientType\":\"lotusnotes\"}", "error 0101 Unknow email client:lotusnotes")]
        public void EmailSettingsChooseTheMailClientAndFallBackToOutlook(string settings, string error)
        {
            Files["/files/report.pdf"] = Pdf;
            Control().EmailAsync(Url + "files/report.pdf", "report.pdf", settings);
            Until(() => HasEvent("mailFinished") || HasEvent("error"));
            // FirstOrDefault yields null when no error was recorded, which matches the null cases.
            Assert.Equal(error, Events.FirstOrDefault(e => e.StartsWith("error")));
            // A mail line must appear exactly when no error is expected.
            Assert.Equal(error == null, Output.Contains("Mail: report.pdf ("));
        }

        [Fact]
        public void EmailAsyncRefusesAFileNameThatLeavesTemp()
        {
            Files["/files/report.pdf"] = Pdf;
            // A name containing ".." would resolve outside TEMP; the test expects error 2000, no
            // file outside the folder and no mail.
            Control().EmailAsync(Url + "files/report.pdf", "../escape.pdf", "");
            Until(() => HasEvent("error"));
            Assert.True(HasEvent("error 2000 File Save Error: invalid file name"));
            Assert.False(File.Exists(Path.Combine(Temp, "..", "escape.pdf")));
            Assert.DoesNotContain("Mail:", Output);
        }

        [Fact]
        public void EmailBatchAsyncAsksEachTypeForItsUrlAndAttachesAllToOneMail()
        {
            Files["/app/docs/docsp_1.PDF"] = Pdf;
            Files["/app/docs/officedoc_2.docx&range=2"] = Encoding.ASCII.GetBytes("word");
            Files["/app/docs/docimg_3.png&range=2"] = Encoding.ASCII.GetBytes("image");
            // The ids and types are paired by position, so id 1 goes with "PDF", id 2 with "docx",
            // and so on.
            Control().EmailBatchAsync(Url + "app/&range=2", "1|2|3|4", "PDF|docx|PNG|tif", "");
            Until(() => HasEvent("mailFinished"));
            // The expected paths: PDF and tif go to docsp_{id}.{type} with "?RangeType=0" put in
            // front of the page's "&range=2", docx goes to officedoc_, and PNG goes to docimg_
            // with the extension in lower case.
            Assert.Equal(new[]
            {
                "/app/docs/docsp_1.PDF?RangeType=0&range=2",
                "/app/docs/officedoc_2.docx&range=2",
                "/app/docs/docimg_3.png&range=2",
                "/app/docs/docsp_4.tif?RangeType=0&range=2"
            }, Requests);
            // The fourth file is not served, so it answers 404. Comparing the first ten characters
            // checks that there is a single "error 1001" and ignores its message.
            Assert.Equal(new[] { "error 1001" }, Events.Where(e => e.StartsWith("error")).Select(e => e.Substring(0, 10)));
            string mail = Output.Split('\n').Last(line => line.StartsWith("Mail:"));
            // Each attachment ends in " bytes)", so splitting on it gives one more piece than
            // there are attachments: three here.
            Assert.Equal(3, mail.Split(new[] { " bytes)" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Mail: docsp_1.PDF (", mail);
            Assert.Contains("officedoc_2.docx (", mail);
            Assert.Contains("docimg_3.png (", mail);
        }

        [Fact]
        public void PrintAsyncPrintsATimeStampedCopyAndDeletesOldPrintFiles()
        {
            // PDF bytes are served under a .tif name; the printed copy must still get a .pdf
            // extension.
            Files["/docs/docspb_7.tif"] = Pdf;
            // These files in TEMP must be deleted by the print, since only the new copy may remain
            // afterwards.
            File.WriteAllText(Path.Combine(Temp, "x_docspb_1.pdf"), "old");
            File.WriteAllText(Path.Combine(Temp, "x_docsps_2.pdf"), "old");
            Control().PrintAsync(Url + "docs/docspb_7.tif", "docspb_7.tif");
            string copy = Assert.Single(Directory.GetFiles(Temp));
            // The copy is named with fourteen digits followed by the file's base name and ".pdf".
            Assert.Matches(@"^\d{14}docspb_7\.pdf$", Path.GetFileName(copy));
            Assert.Equal(Pdf, File.ReadAllBytes(copy));
            // There is no Until before these asserts, so the download and print events must all be
            // raised before PrintAsync returns, in this order.
            Assert.Equal(new[] { "started docspb_7.tif", "finished docspb_7.tif", "printStarted docspb_7.tif", "printFinished docspb_7.tif" },
                Events.Where(e => !e.StartsWith("progress")));
            AssertPrinted(Path.GetFileName(copy));
        }

        [Theory]
        [InlineData("status/401", "error 1003 Authorize failed.")]
        [InlineData("status/403", "error 1004 Forbidden to access")]
        [InlineData("status/404", "error 1001 url")]
        [InlineData(null, "error 1001 url")]
        public void PrintAsyncReportsWhyTheDownloadFailed(string path, string error)
        {
            // Port 1 on the loopback address is expected to refuse the connection, and that must
            // report the same 1001 as a 404.
            Control().PrintAsync(path == null ? "http://127.0.0.1:1/a.pdf" : Url + path, "a.pdf");
            // The two events are the download start and then the error.
            Assert.Equal(2, Events.Count);
            Assert.StartsWith(error, Events[1]);
            // A failed download must leave nothing in TEMP.
            Assert.Empty(Directory.GetFiles(Temp));
        }

        [Fact]
        public void CancelActionStopsTheRunningDownload()
        {
            var control = Control();
            // The /slow/ path drips 1 MiB in 1 KiB pieces every 50 ms, which takes about 51
            // seconds, so the download is still running when the cancel arrives.
            control.EmailAsync(Url + "slow/big.pdf", "big.pdf", "");
            Until(() => HasEvent("progress"));
            control.CancelAction();
            Until(() => HasEvent("error"));
            // After the cancel, the mail client must never be opened.
            Assert.False(HasEvent("mailStarted"));
            Assert.DoesNotContain("Mail:", Output);
        }

        [Theory]
        [InlineData(typeof(DocumentProcessAx))]
        [InlineData(typeof(OfficeDocumnetViewerAx))]
        public void ControlsAreSafeForScriptingAndInitializingOnly(Type type)
        {
            var safety = (IObjectSafety)Activator.CreateInstance(type);
            // E_FAIL and E_NOINTERFACE are the standard COM HRESULTs that the safety methods
            // return.
            const int E_FAIL = unchecked((int)0x80004005), E_NOINTERFACE = unchecked((int)0x80004002);
            // The IIDs of IDispatch, IDispatchEx and IPersistPropertyBag: the two scripting
            // interfaces and the one used for initializing.
            Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
            Guid dispatchEx = new Guid("a6ef9860-c720-11d0-9337-00a0c90dcaa9");
            Guid propertyBag = new Guid("37D84F60-42CB-11CE-8135-00AA004BB851");
            Guid other = Guid.NewGuid();
            int supported = 0, enabled = 0;
            foreach (Guid scripting in new[] { dispatch, dispatchEx })
            {
                Guid riid = scripting;
                Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref riid, ref supported, ref enabled));
                // Option bit 1 is safe for untrusted callers and bit 2 is safe for untrusted data.
                // Scripting must report both bits as supported and only bit 1 as enabled, and
                // enabling both must fail.
                Assert.Equal(3, supported);
                Assert.Equal(1, enabled);
                Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref riid, 1, 1));
                Assert.Equal(E_FAIL, safety.SetInterfaceSafetyOptions(ref riid, 3, 3));
            }
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref propertyBag, ref supported, ref enabled));
            // The property bag interface is enabled only for data, with bit 2.
            Assert.Equal(2, enabled);
            Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref propertyBag, 2, 2));
            // Any other interface must be refused on both Get and Set.
            Assert.Equal(E_NOINTERFACE, safety.GetInterfaceSafetyOptions(ref other, ref supported, ref enabled));
            Assert.Equal(E_NOINTERFACE, safety.SetInterfaceSafetyOptions(ref other, 1, 1));
            // The viewer is a control and is disposed; any instance that is not IDisposable is
            // just dropped.
            var disposable = safety as IDisposable;
            if (disposable != null)
                disposable.Dispose();
        }
    }
}

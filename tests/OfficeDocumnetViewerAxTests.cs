/*
 * Checks the Office document viewer against the same local server and TEMP folder. The first test
 * puts the viewer on a shown form, waits until the document has been downloaded and opened, and
 * checks the event order and the saved file. The second calls Email and Print on a viewer that was
 * never shown, then points it at a file the server lacks and expects exactly one download error.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace LormeLin.Tests
{
    public class OfficeDocumnetViewerAxTests : TestHost
    {
        /// <summary>
        /// A plain-text document, so the viewer is exercised with a non-PDF file.
        /// </summary>
        private static readonly byte[] Notes = Encoding.ASCII.GetBytes("Meeting notes\n");

        private OfficeDocumnetViewerAx Viewer(string name)
        {
            // The URL and name are set before any call, because Email and Print use them directly.
            var viewer = new OfficeDocumnetViewerAx { WebFileUrl = Url + "docs/" + name, WebFileName = name };
            viewer.ControlLoaded += () => Record("loaded");
            viewer.FileDownloadStarted += fileName => Record("started", fileName);
            viewer.FileDownloadFinished += fileName => Record("finished", fileName);
            viewer.Error += (code, message) => Record("error", code, message);
            return viewer;
        }

        [Fact]
        public void LoadingTheViewerDownloadsTheDocumentAndOpensItInTheOfficeControl()
        {
            Files["/docs/notes.txt"] = Notes;
            using (var page = new Form())
            {
                OfficeDocumnetViewerAx viewer = Viewer("notes.txt");
                page.Controls.Add(viewer);
                // Showing the form is what makes the viewer load and start its download.
                page.Show();
                // The viewer's first child control is expected to show the opened file's name once
                // the document is open.
                Until(() => viewer.Controls[0].Text == "notes.txt" || HasEvent("error"));
                // The control must report that it has loaded before the download starts.
                Assert.Equal(new[] { "loaded", "started notes.txt", "finished notes.txt" }, Events);
                Assert.Equal(Notes, File.ReadAllBytes(Path.Combine(Temp, "notes.txt")));
            }
        }

        [Fact]
        public void PrintAndEmailHandTheViewersDocumentToThePrinterAndTheMail()
        {
            Files["/docs/notes.txt"] = Notes;
            OfficeDocumnetViewerAx viewer = Viewer("notes.txt");
            viewer.Email();
            Until(() => Output.Contains("Mail: notes.txt ("));
            viewer.Print();
            // The printed copy keeps its .txt extension behind the fourteen-digit prefix.
            string copy = Directory.GetFiles(Temp).Select(Path.GetFileName).Single(f => Regex.IsMatch(f, @"^\d{14}notes\.txt$"));
            AssertPrinted(copy);
            // Email and Print on this viewer must raise none of the recorded events, including the
            // download ones.
            Assert.Empty(Events);
            viewer.WebFileName = "missing.txt";
            viewer.WebFileUrl = Url + "docs/missing.txt";
            // A file the server does not have must raise a single 1001 error and nothing else.
            viewer.Print();
            Assert.StartsWith("error 1001", Events.Single());
        }
    }
}

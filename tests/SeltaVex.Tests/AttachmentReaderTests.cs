using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace SeltaVex.Tests
{
    public class AttachmentReaderTests
    {
        /// <summary>
        /// Large black bold text on white, so OCR can read it. The 64-pixel text drawn at (30, 40)
        /// fits inside the 640 by 160 bitmap.
        /// </summary>
        private static byte[] Image(string strText)
        {
            using (Bitmap bitmap = new Bitmap(640, 160))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 64, FontStyle.Bold, GraphicsUnit.Pixel))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(strText, font, Brushes.Black, 30, 40);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A one-page PDF whose text is a run in a standard font, so it can be read as text without
        /// OCR.
        /// </summary>
        private static byte[] Pdf(string strText)
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.AddPage(PageSize.A4).AddText(strText, 12, new PdfPoint(50, 700), font);
            return builder.Build();
        }

        private static byte[] Package(params (string Name, string Xml)[] entries)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Name).Open()))
                        {
                            writer.Write(entry.Xml);
                        }
                    }
                }
                // Read only after the archive is disposed, because the zip's central directory is
                // written on dispose. leaveOpen keeps the stream usable until then.
                return stream.ToArray();
            }
        }

        private static string Slide(string strText)
        {
            return "<p:sld xmlns:p='http://schemas.openxmlformats.org/presentationml/2006/main' xmlns:a='http://schemas.openxmlformats.org/drawingml/2006/main'><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>"
                + strText + "</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>";
        }

        /// <summary>
        /// A record matches when it holds both the subject tag and the finding, such as
        /// &lt;p&gt;SSN:123-45-6789&lt;/p&gt;.
        /// </summary>
        private static void AssertFound(string[] arrRecords, string strSubject, string strFinding)
        {
            Assert.Contains(arrRecords, r => r.Contains("<sub>" + strSubject + "</sub>") && r.Contains(strFinding));
        }

        [Fact]
        public void Sync_ReadsImagesByOcr_PdfText_AndFilterHostTypes_AndReportsWhatItCannotRead()
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Scan", "See image.", ("scan.png", Image("FALCON")));
                store.AddItem("Inbox", "Statement", "See PDF.", ("statement.pdf", Pdf("Account holder SSN 123-45-6789")));
                store.AddItem("Inbox", "Setup", "See inf.", ("setup.inf", Encoding.ASCII.GetBytes("[Strings]\r\nNote=confidential\r\n")));
                // The zip is not opened. ssn.txt inside it holds an SSN, yet Bundle must give no
                // record. readme.md is read but has nothing to find.
                store.AddItem("Inbox", "Bundle", "See zip.", ("files.zip", Package(("ssn.txt", "SSN 987-65-4321"))), ("readme.md", Encoding.ASCII.GetBytes("Unpack first.")));
                // Each unreadable attachment must give its own failure, and the other items in the
                // same sync are still read.
                store.AddItem("Inbox", "Broken", "See both.", ("broken.png", Encoding.ASCII.GetBytes("no image")), ("broken.pdf", Encoding.ASCII.GetBytes("no pdf")));

                store.NewSync().StartSyncFolderItems();

                AssertFound(store.Records, "Scan", "<p>Codename:FALCON</p>");
                AssertFound(store.Records, "Statement", "<p>SSN:123-45-6789</p>");
                AssertFound(store.Records, "Setup", "<p>Confidential:confidential</p>");
                Assert.DoesNotContain(store.Records, r => r.Contains("<sub>Bundle</sub>"));
                // Exactly one failure names Bundle: the zip, reported as an unsupported type.
                Assert.Contains("Attachment Name : files.zipFile type not supported.", Assert.Single(store.Failures, f => f.Contains("<LEP_SEP>Bundle<LEP_SEP>")));
                Assert.Contains(store.Failures, f => f.Contains("Failed : Attachment Name : broken.png due to error : "));
                Assert.Contains(store.Failures, f => f.Contains("Failed : Attachment Name : broken.pdf due to error : "));
            }
        }

        /// <summary>
        /// The extension is matched without regard to case in every mode: *.pdf includes
        /// STATEMENT.PDF, and *.txt does not exclude it.
        /// </summary>
        [Theory]
        [InlineData("All", null)]
        [InlineData("Include Selected", new[] { "*.pdf" })]
        [InlineData("Exclude Selected", new[] { "*.txt" })]
        public void Sync_ReadsAnUpperCaseExtensionWithItsOwnReader(string strMode, string[] arrFileTypes)
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Statement", "See PDF.", ("STATEMENT.PDF", Pdf("Account holder SSN 123-45-6789")));

                store.NewSync(strMode, arrFileTypes).StartSyncFolderItems();

                AssertFound(store.Records, "Statement", "<p>SSN:123-45-6789</p>");
                Assert.Empty(store.Failures);
            }
        }

        [Fact]
        public void Sync_ReadsWordExcelPowerPointAndOpenDocumentPackages()
        {
            using (TestStore store = new TestStore())
            {
                store.AddItem("Inbox", "Word", "Attached.", ("a.docx", Package(("word/document.xml",
                    "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>SSN 123-45-6789</w:t></w:r></w:p></w:body></w:document>"))));
                // The cell is a shared string (t='s'). Its 0 is an index into sharedStrings.xml,
                // so FALCON is found only if that index is resolved.
                store.AddItem("Inbox", "Excel", "Attached.", ("b.xlsx", Package(
                    ("xl/worksheets/sheet1.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData><row><c t='s'><v>0</v></c></row></sheetData></worksheet>"),
                    ("xl/sharedStrings.xml", "<sst xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><si><t>FALCON</t></si></sst>"))));
                store.AddItem("Inbox", "Slides", "Attached.", ("c.pptx", Package(("ppt/slides/slide1.xml", Slide("Confidential")), ("ppt/slides/slide2.xml", Slide("SSN 111-22-3333")))));
                store.AddItem("Inbox", "Text", "Attached.", ("d.odt", Package(("content.xml",
                    "<office:document-content xmlns:office='urn:oasis:names:tc:opendocument:xmlns:office:1.0' xmlns:text='urn:oasis:names:tc:opendocument:xmlns:text:1.0'><office:body><office:text><text:p>SSN 987-65-4321</text:p></office:text></office:body></office:document-content>"))));

                store.NewSync().StartSyncFolderItems();

                AssertFound(store.Records, "Word", "<p>SSN:123-45-6789</p>");
                AssertFound(store.Records, "Excel", "<p>Codename:FALCON</p>");
                // Both slides' findings land in one record, slide1's before slide2's.
                AssertFound(store.Records, "Slides", "<p>Confidential:Confidential</p><p>SSN:111-22-3333</p>");
                AssertFound(store.Records, "Text", "<p>SSN:987-65-4321</p>");
            }
        }
    }
}

/*
 * Checks PdfHelper's merge and summary page on real files written to new folders; merged output is
 * counted with PdfSharpCore and searched as text page by page. Each test has its own output path
 * and ModalAnswer, because a failed merge is expected to show a message and return false rather
 * than throw. Two tests damage a PDF's cross-reference so that PdfSharpCore can't open it and the
 * merge has to go through the converter.
 */
namespace DalviLio.Archivio.Verify.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using DalviLio.Archivio.Verify.OutlookAddin.Helper;
    using DalviLioArchivio.Verify.Common;
    using DalviLioArchivio.Verify.Common.Resources;
    using iTextSharp.text.pdf;
    using PdfSharpCore.Pdf.IO;
    using Xunit;
    using PdfReader = PdfSharpCore.Pdf.IO.PdfReader;

    public class PdfHelperTests : IDisposable
    {
        /// <summary>
        /// A new folder for each instance, and xUnit makes one instance per test, so outputs never
        /// collide.
        /// </summary>
        private readonly string output = Path.Combine(Files.NewFolder(), "merged.pdf");
        private readonly ModalAnswer modal = new ModalAnswer();

        public void Dispose()
        {
            this.modal.Dispose();
        }

        [Fact]
        public void MergeKeepsEveryPageInOrderAndSummaryPageListsTheWorkflow()
        {
            var summary = Path.Combine(Files.NewFolder(), "summary.pdf");
            PdfHelper.GenerateFinalPagePdf(summary, new ArchiveObjectInfo
            {
                RemoteBaseFilename = "Invoice 42",
                AttachmentsInfo = new List<AttachmentInfo> { new AttachmentInfo { Filename = "one.pdf", Checksum = "ABC123" } },
                VerificationsInfo = new List<VerificationInfo> { new VerificationInfo { Employee = "alice", IsApproved = true, Comment = "fine" } }
            });

            // Pages of 1 and 2 and a one-page summary, kept in the order given, make 4 pages with
            // the summary at index 3.
            Assert.True(PdfHelper.MergePdfs(new[] { Files.Pdf("one.pdf", 1), Files.Pdf("two.pdf", 2), summary }, this.output));

            Assert.Equal(4, PageCount(this.output));
            var summaryPage = Files.Text(this.output).Split('\f')[3];
            // An approved entry is expected to be printed as StringResources.Yes.
            foreach (var text in new[] { "Invoice 42", "one.pdf", "ABC123", "alice", StringResources.Yes, "fine" })
            {
                Assert.Contains(text, summaryPage);
            }
        }

        [Fact]
        public void SummaryPagePrintsADashWithoutPdfsOrEntries()
        {
            var summary = Path.Combine(Files.NewFolder(), "summary.pdf");
            // AttachmentsInfo is left unset while VerificationsInfo is an empty list; both
            // headings must still print a dash.
            PdfHelper.GenerateFinalPagePdf(summary, new ArchiveObjectInfo { RemoteBaseFilename = "empty", VerificationsInfo = new List<VerificationInfo>() });

            var text = Files.Text(summary);
            // \s+ allows whatever spacing or line break text extraction puts between the heading
            // and the dash.
            Assert.Matches(StringResources.Attachments + @":\s+-\s", text);
            Assert.Matches(StringResources.Verify + @":\s+-\s", text);
        }

        [Fact]
        public void MergeOfAFileThatIsNoPdfFailsAndWritesNothing()
        {
            var notPdf = Path.Combine(Files.NewFolder(), "notes.pdf");
            File.WriteAllText(notPdf, "not a pdf");

            // One unreadable input fails the whole merge: false, one message naming that file, and
            // no partial output file.
            Assert.False(PdfHelper.MergePdfs(new[] { Files.Pdf("one.pdf", 1), notPdf }, this.output));
            Assert.Equal(new[] { string.Format(StringResources.PdfHelper_MergePdfs_CouldNotOpenFileToMerge_1param, notPdf) }, this.modal.Messages);
            Assert.False(File.Exists(this.output));
        }

        [Fact]
        public void PdfWithDamagedCrossReferenceIsMergedThroughTheConverter()
        {
            // Damage must make PdfSharpCore throw, or the converter path would not be exercised.
            var damaged = Damage(Files.Pdf("damaged.pdf", 2));
            Assert.Throws<PdfReaderException>(() => PdfReader.Open(damaged, PdfDocumentOpenMode.Import));

            Assert.True(PdfHelper.MergePdfs(new[] { damaged }, this.output));

            // Both pages must come through the repair.
            Assert.Equal(2, PageCount(this.output));
        }

        [Fact]
        public void PdfWithAFormIsFlattenedAndMerged()
        {
            var form = Path.Combine(Files.NewFolder(), "form.pdf");
            using (var stream = File.Create(form))
            {
                var document = new iTextSharp.text.Document();
                var writer = PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new iTextSharp.text.Paragraph("Form"));
                // A text field with a value, so that the page holds an AcroForm whose appearance
                // carries the text.
                writer.AddAnnotation(new TextField(writer, new iTextSharp.text.Rectangle(50, 600, 300, 630), "name") { Text = "Jane Filled" }.GetTextField());
                document.Close();
            }
            using (var source = PdfReader.Open(form, PdfDocumentOpenMode.Import))
            {
                Assert.NotNull(source.AcroForm);
            }

            // A damaged copy goes through the converter, whose output still holds the form.
            var damaged = Path.Combine(Path.GetDirectoryName(form), "damaged.pdf");
            File.Copy(form, damaged);

            Assert.True(PdfHelper.MergePdfs(new[] { form, Damage(damaged) }, this.output));

            Assert.Equal(2, PageCount(this.output));
            // The value must appear once for each copy: from the flattened original and from the
            // converted damaged copy.
            Assert.Equal(2, Regex.Matches(Files.Text(this.output), "Jane Filled").Count);
        }

        private static string Damage(string pdf)
        {
            // Latin-1 maps each byte to one char and back, so binary streams survive the round
            // trip through a string.
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            var content = latin1.GetString(File.ReadAllBytes(pdf));
            // Everything from the last startxref on is replaced by offset 12, which the tests
            // expect to make PdfSharpCore fail; the file is overwritten in place, and a file
            // without startxref makes Substring throw.
            File.WriteAllBytes(pdf, latin1.GetBytes(content.Substring(0, content.LastIndexOf("startxref")) + "startxref\n12\n%%EOF\n"));
            return pdf;
        }

        /// <summary>
        /// Import mode is enough to count pages; the using disposes the document and releases the
        /// file.
        /// </summary>
        private static int PageCount(string pdf)
        {
            using (var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                return document.PageCount;
            }
        }
    }
}

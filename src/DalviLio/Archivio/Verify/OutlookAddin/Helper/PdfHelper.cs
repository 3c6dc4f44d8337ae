using System;
using System.IO;
using NLog;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using caltevia.Common.Core;
using caltevia.Common.Core.Helper;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Export;
using Telerik.Windows.Documents.Fixed.Model;
using DalviLioArchivio.Verify.Common;
using DalviLioArchivio.Verify.Common.Resources;

namespace DalviLio.Archivio.Verify.OutlookAddin.Helper
{
	/// <summary>
	/// Builds merged PDFs and the landscape summary page; all failures are logged and reported
	/// through return values or swallowed, not rethrown.
	/// </summary>
	public static class PdfHelper
	{
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		private static string LOGO_FILENAME = "DalviLioArchivLogo.bmp";
		
		/// <summary>
		/// Merges the given pdf files into one pdf file
		/// </summary>
		/// <param name="files">The files to merge</param>
		/// <param name="outputFile">Full path to the output file</param>
		/// <returns>True if successful otherwise false</returns>
		public static bool MergePdfs(string[] files, string outputFile)
		{
			var targetDoc = new PdfDocument();

			try
			{
				foreach (string filename in files)
				{
					PdfDocument sourceDoc = null;
					TemporaryFile tmpFile = null;

					try
					{
						try
						{
							sourceDoc = PdfReader.Open(filename, PdfDocumentOpenMode.Import);
						}
						catch (PdfReaderException ex)
						{
							// If pdfsharp is aware of any error while opening the pdf file open with Telerik
							_logger.WarnException(string.Format("Error opening '{0}'. Trying to convert file to compatible format...", filename), ex);

							tmpFile = new TemporaryFile("pdf", "");
							using (var str = new FileStream(filename, FileMode.Open, FileAccess.Read))
							{
								var cnv = new PdfFormatProvider();
								RadFixedDocument fixedDoc = cnv.Import(str);

								// A zero-page import is treated as a failure here, so an empty
								// document is never silently merged; the outer catch reports
								// it and the whole merge stops.
								if (fixedDoc.Pages.Count < 1)
								{
									throw new Exception("Telerik was unable to open a pdf. Document contains 0 pages.");
								}

								// PDF/A-1b is requested for the converted copy so PDFsharp can
								// reopen it.
								cnv.ExportSettings.ComplianceLevel = PdfComplianceLevel.PdfA1B;
								using (Stream s = File.OpenWrite(tmpFile.Filename))
								{
									cnv.Export(fixedDoc, s);
								}
							}

							// sourceDoc is opened in Import mode from the temporary file, and
							// the finally block disposes it after CopyPages has run, so pages
							// are copied while the file still exists.
							sourceDoc = PdfReader.Open(tmpFile.Filename, PdfDocumentOpenMode.Import);
						}

						// copy
						CopyPages(sourceDoc, targetDoc);
					}
					catch (Exception ex)
					{
						// Any failure on one input aborts the entire merge and returns false;
						// files already copied into targetDoc are discarded because nothing is
						// saved.
						_logger.ErrorException(string.Format("Error while merging attached pdf. The file in use is '{0}'. For further information see the inner exception.", filename), ex);
						MessageBoxHelper.ShowWarning(String.Format(StringResources.PdfHelper_MergePdfs_CouldNotOpenFileToMerge_1param, filename));
						return false;
					}
					finally
					{
						// Both sourceDoc and tmpFile are disposed on every exit path, including
						// the early return false from the catch block.
						if (sourceDoc != null)
						{
							sourceDoc.Dispose();
						}

						if (tmpFile != null)
						{
							tmpFile.Dispose();
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorException("An error occured while merging PDF files.\n\nError while reading input file.", ex);
				return false;
			}

			// The output is written only after every input has been copied, so a failed input
			// never leaves a partial merged file behind.
			try
			{
				targetDoc.Save(outputFile);
				return true;
			}
			catch (Exception ex)
			{
				_logger.ErrorException("An error occured while merging PDF files. Output file could not be written.", ex);
				return false;
			}
		}

		/// <summary>
		/// Copies the contents of a pdf file into a target document. If the source pdf
		/// has form fields they will be included as well.
		/// See this explanation http://forum.pdfsharp.net/viewtopic.php?f=3&t=3215 for 
		/// why exporting to flat pdf before merging is really the only option.
		/// </summary>
		/// <param name="sourceDocument">The document to copy</param>
		/// <param name="targetDocument">The document to copy to</param>
		/// <param name="ignoreAcroFormFields">True if we want to ignore the source form fields - to avoid an infinite recursive call</param>
		private static void CopyPages(PdfDocument sourceDocument, PdfDocument targetDocument, bool ignoreAcroFormFields = false)
		{
			// If we have a AcroFrom, we need to flatten the form fields, before adding to pdfsharp.
			// Sadly pdfsharp copies only page contents and no acroform entries.
			// PDFsharp cannot flatten a AcroForm, after we try to open the flattened document with pdfsharp.
			// See this http://forum.pdfsharp.net/viewtopic.php?f=4&t=2980 and this http://stackoverflow.com/questions/4402410/how-to-flatten-the-form-fields-in-pdf
			if (sourceDocument.AcroForm != null && !ignoreAcroFormFields)
			{
				// Create new document and save flattened
				using (TemporaryFile flatTmpFile = new TemporaryFile("pdf", ""))
				{
					using (FileStream fs = new FileStream(flatTmpFile.Filename, FileMode.OpenOrCreate, FileAccess.Write))
					{
						// iTextSharp reads from the source document's path, not from the PDFsharp
						// object, so the form is flattened from the file on disk.
						using (iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(sourceDocument.FullPath))
						{
							iTextSharp.text.pdf.PdfStamper stamper = new iTextSharp.text.pdf.PdfStamper(reader, fs);
							stamper.FormFlattening = true;
							stamper.FreeTextFlattening = true;
							// Closing the stamper writes the flattened document into fs; it must
							// finish before the temporary file is reopened below.
							stamper.Close();
						}
					}

					// Open flattend document, without trying to copy the acro form.
					using (PdfDocument pdfSourceDocumentWithoutForms = PdfReader.Open(flatTmpFile.Filename, PdfDocumentOpenMode.Import))
					{
						// Passing true stops the recursion even if the flattened file still
						// reports an AcroForm, so this call copies pages only once.
						CopyPages(pdfSourceDocumentWithoutForms, targetDocument, true);
						return;
					}
				}
			}

			// As easy as it should be: Copy page into new document
			foreach (PdfPage page in sourceDocument.Pages)
				targetDocument.AddPage(page);
		}

		/// <summary>
		/// Generates the final page pdf which can be used as a attachment
		/// </summary>
		/// <param name="outputFile">Output filename</param>
		/// <param name="data">The needed data</param>
		public static void GenerateFinalPagePdf(string outputFile, ArchiveObjectInfo data)
		{
			try
			{
				var doc = new Document();
				Section section = doc.AddSection();
				section.PageSetup.Orientation = Orientation.Landscape;
				section.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);

				// The logo is expected next to the executing assembly; if it is missing, rendering
				// fails and the exception is logged.
				string logoPath = string.Format("{0}\\{1}", PathHelper.AssemblyPath, LOGO_FILENAME);
				// MigraDocCore loads images through an implementation that is set once, before
				// the first image.
				if (ImageSource.ImageSourceImpl == null)
				{
					ImageSource.ImageSourceImpl = new ImageSharpImageSource<Rgba32>();
				}
				section.AddImage(ImageSource.FromFile(logoPath));

				CreateOverviewParagraph(doc, data);
				CreateAttachmentTable(doc, data);
				CreateVerificationTable(doc, data);

				// Fonts are always embedded so the summary page renders the same on machines
				// without the fonts installed.
				var pdfRenderer = new PdfDocumentRenderer(true) { Document = doc };
				pdfRenderer.RenderDocument();
				pdfRenderer.PdfDocument.Save(outputFile);
			}
			catch (Exception ex)
			{
				// Logging
				_logger.ErrorException("An error occured while generating the final page PDF file.", ex);		
			}
		}

		/// <summary>
		/// Writes the header line: bold title, upload time and uploaded file name, separated by
		/// tabs at double spacing.
		/// </summary>
		private static void CreateOverviewParagraph(Document document, ArchiveObjectInfo data)
		{
			Paragraph paragraph = document.LastSection.AddParagraph();
			paragraph.Format.Font.Size = Unit.FromPoint(8);
			paragraph.Format.LineSpacingRule = LineSpacingRule.Double;
			paragraph.AddLineBreak();
			paragraph.AddFormattedText(StringResources.DalvilioArchivioVerify, TextFormat.Bold);
			paragraph.AddTab();
			paragraph.AddText(String.Format("{0}: {1:dd.MM.yyyy HH:mm}", StringResources.Upload, data.UploadTime));
			paragraph.AddTab();
			paragraph.AddText(String.Format("{0}: {1}", StringResources.UploadPdfFile, data.RemoteBaseFilename));
			paragraph.AddLineBreak();
		}

		/// <summary>
		/// Lists attachments in a three-column table of 15 + 3.75 + 8.25 = 27 cm, which fits only
		/// because the section is landscape with a 1.5 cm left margin.
		/// </summary>
		private static void CreateAttachmentTable(Document document, ArchiveObjectInfo data)
		{
			Paragraph subParagraph = document.LastSection.AddParagraph();
			subParagraph.AddLineBreak();
			subParagraph.Format.Font.Size = Unit.FromPoint(8);
			subParagraph.Format.LineSpacingRule = LineSpacingRule.OnePtFive;
			subParagraph.AddText(String.Format("{0}:", StringResources.Attachments));
			subParagraph.AddLineBreak();

			// A null or empty attachment list prints a dash after the heading instead of an empty
			// table.
			if (data.AttachmentsInfo != null && data.AttachmentsInfo.Count > 0)
			{
				var attachmentsTable = new Table();
				attachmentsTable.Borders.Width = 0.5;

				attachmentsTable.AddColumn(Unit.FromCentimeter(15));
				attachmentsTable.AddColumn(Unit.FromCentimeter(3.75));
				attachmentsTable.AddColumn(Unit.FromCentimeter(8.25));

				Row row = attachmentsTable.AddRow();
				row.Format.Font.Bold = true;
				row.Cells[0].AddParagraph(StringResources.File);
				row.Cells[1].AddParagraph(StringResources.DateCreated);
				row.Cells[2].AddParagraph(StringResources.Checksum);

				foreach (AttachmentInfo attachment in data.AttachmentsInfo)
				{
					Row tableRow = attachmentsTable.AddRow();
					Cell cell1 = tableRow.Cells[0];
					cell1.AddParagraph(attachment.Filename);
					cell1.Format.Font.Size = Unit.FromPoint(8);

					Cell cell2 = tableRow.Cells[1];
					cell2.AddParagraph(String.Format("{0:dd.MM.yyyy}", attachment.CreationTime));
					cell2.Format.Font.Size = Unit.FromPoint(8);

					Cell cell3 = tableRow.Cells[2];
					cell3.AddParagraph(attachment.Checksum);
					cell3.Format.Font.Size = Unit.FromPoint(7);
				}
				// Rows are at least 14 pt high but grow to fit long file names or checksums.
				attachmentsTable.Rows.HeightRule = RowHeightRule.AtLeast;
				attachmentsTable.Rows.Height = Unit.FromPoint(14);

				// Add table to section
				Section section = document.LastSection;
				section.Add(attachmentsTable);
			}
			else
			{
				subParagraph.AddText("-");
			}
		}

		/// <summary>
		/// Lists reviewer decisions in four columns totalling 3.75 + 8 + 3.25 + 12 = 27 cm, the
		/// same width as the attachment table.
		/// </summary>
		private static void CreateVerificationTable(Document document, ArchiveObjectInfo data)
		{
			Paragraph subParagraph = document.LastSection.AddParagraph();
			subParagraph.AddLineBreak();
			subParagraph.Format.Font.Size = Unit.FromPoint(8);
			subParagraph.Format.LineSpacingRule = LineSpacingRule.OnePtFive;
			subParagraph.AddText(String.Format("{0}:", StringResources.Verify));
			subParagraph.AddLineBreak();
			// A null or empty verification list prints a dash after the heading instead of a
			// table.
			if (data.VerificationsInfo != null && data.VerificationsInfo.Count > 0)
			{
				Table verificationTable = new Table();
				verificationTable.Borders.Width = 0.5;

				verificationTable.AddColumn(Unit.FromCentimeter(3.75));
				verificationTable.AddColumn(Unit.FromCentimeter(8));
				verificationTable.AddColumn(Unit.FromCentimeter(3.25));
				verificationTable.AddColumn(Unit.FromCentimeter(12));

				Row row = verificationTable.AddRow();
				row.Format.Font.Bold = true;
				row.Cells[0].AddParagraph(StringResources.Time);
				row.Cells[1].AddParagraph(StringResources.Employee);
				row.Cells[2].AddParagraph(StringResources.Approval);
				row.Cells[3].AddParagraph(StringResources.Comment);

				foreach (VerificationInfo verification in data.VerificationsInfo)
				{
					Row tableRow = verificationTable.AddRow();
					tableRow.Cells[0].AddParagraph(String.Format("{0:dd.MM.yyyy HH:mm}", verification.Time));
					tableRow.Cells[1].AddParagraph(verification.Employee);
					tableRow.Cells[2].AddParagraph(verification.IsApproved ? StringResources.Yes : StringResources.No);
					tableRow.Cells[3].AddParagraph(verification.Comment);
				}

				verificationTable.Rows.HeightRule = RowHeightRule.AtLeast;
				verificationTable.Rows.Height = Unit.FromPoint(14);

				// Add table to section
				Section section = document.LastSection;
				section.Add(verificationTable);
			}
			else
			{
				subParagraph.AddText("-");
			}
		}
	}
}

// Stand-in for Telerik's PdfFormatProvider, which no package registry serves. It hands the
// conversion on to iTextSharp.LGPLv2.Core: Import parses the PDF (iText rebuilds a damaged
// cross-reference table), Export writes the document anew, its form fields included.
namespace Telerik.Windows.Documents.Fixed.Model
{
    using System.Collections.Generic;

    public class RadFixedDocument
    {
        internal iTextSharp.text.pdf.PdfReader Reader;

        public IList<int> Pages { get; internal set; }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Export
{
    public enum PdfComplianceLevel { None, PdfA1B }

    public class PdfExportSettings
    {
        public PdfComplianceLevel ComplianceLevel { get; set; }
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf
{
    using System.IO;
    using System.Linq;
    using iTextSharp.text.pdf;
    using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf.Export;
    using Telerik.Windows.Documents.Fixed.Model;

    public class PdfFormatProvider
    {
        public PdfExportSettings ExportSettings { get; } = new PdfExportSettings();

        public RadFixedDocument Import(Stream input)
        {
            var reader = new PdfReader(input);
            return new RadFixedDocument { Reader = reader, Pages = Enumerable.Range(1, reader.NumberOfPages).ToList() };
        }

        public void Export(RadFixedDocument document, Stream output)
        {
            new PdfStamper(document.Reader, output).Close();
        }
    }
}

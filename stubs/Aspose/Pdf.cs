// Stand-in for Aspose.Pdf (paid, not served): the few members the indexer calls, on PdfPig. The licence always refuses.
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Aspose.Pdf.Text;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(string licenseName) =>
            throw new InvalidOperationException($"Aspose.Pdf licence '{licenseName}' refused: this stand-in has no licence key and accepts none.");
    }

    public class Document
    {
        /// <summary>
        /// Opens the stream with PdfPig; unlike Aspose.Pdf's Document, this class is not
        /// IDisposable.
        /// </summary>
        public Document(Stream stream) => Pages = new PageCollection(PdfDocument.Open(stream));

        public PageCollection Pages { get; }
    }

    public class PageCollection
    {
        private readonly PdfDocument _document;

        internal PageCollection(PdfDocument document) => _document = document;

        public void Accept(TextAbsorber absorber) =>
            absorber.Text = string.Join(Environment.NewLine, _document.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
    }
}

namespace Aspose.Pdf.Text
{
    public class TextAbsorber
    {
        public string Text { get; internal set; } = string.Empty;
    }
}

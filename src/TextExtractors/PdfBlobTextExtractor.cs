/*
 * Reads all text from a PDF stream by running an Aspose TextAbsorber over every page and returning
 * what it collected. The work is synchronous and is wrapped in a completed task.
 */
using Aspose.Pdf;
using Aspose.Pdf.Text;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.ThirdParty.AsposeLicense;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.TextExtractors;

public class PdfBlobTextExtractor : IBlobTextExtractor
{
		#region public function

		public PdfBlobTextExtractor()
		{
				SetAsposeLicense.PdfLicense();
		}

		public Task<string> ExtractAsync(Stream stream, CancellationToken cancellationToken)
		{
				var document = new Document(stream);

				var textAbsorber = new TextAbsorber();
				document.Pages.Accept(textAbsorber);

				return Task.FromResult(textAbsorber.Text);
		}

		#endregion
}

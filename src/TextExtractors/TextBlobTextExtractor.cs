/*
 * Decodes a plain-text stream by first guessing its charset with Ude and then reading the whole
 * stream again with that encoding.
 */
using Briraria.Platform.Search.Indexer.Services.Components;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ude;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.TextExtractors;

public class TextBlobTextExtractor : IBlobTextExtractor
{
		private const string DefaultCharset = "windows-1251";

		#region public function

		public async Task<string> ExtractAsync(Stream stream, CancellationToken cancellationToken)
		{
				var charsetDetector = new CharsetDetector();
				charsetDetector.Feed(stream);
				charsetDetector.DataEnd();
				
				// Detection has consumed the stream, so the stream must be seekable for this
				// rewind. When no charset is found, windows-1251 is used, and a byte order mark
				// still wins because BOM detection is on.
				stream.Position = 0;
				var encoding = Encoding.GetEncoding(string.IsNullOrEmpty(charsetDetector.Charset) ? DefaultCharset : charsetDetector.Charset);
				// leaveOpen is true, so the caller's stream stays open after the reader is
				// disposed.
				using var reader = new StreamReader(stream, encoding, true, -1, true);

				return await reader.ReadToEndAsync();
		}

		#endregion
}

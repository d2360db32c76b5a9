/*
 * Flattens an Excel workbook into one string. It walks every worksheet, every non-null row and
 * each column up to the sheet's last data column, and appends each non-empty cell's string value
 * followed by a space.
 */
using Aspose.Cells;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.ThirdParty.AsposeLicense;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Crawler.TextExtractors;

public class ExcelBlobTextExtractor : IBlobTextExtractor
{
		#region public function

		public ExcelBlobTextExtractor()
		{
				// The Cells license is applied in each instance's constructor, before any workbook
				// is opened.
				SetAsposeLicense.CellsLicense();
		}

		public Task<string> ExtractAsync(Stream stream, CancellationToken cancellationToken)
		{
				var str = new StringBuilder();
				using var workbook = new Workbook(stream);

				foreach (Worksheet worksheet in workbook.Worksheets)
				{

						var cells = worksheet.Cells;

						// MaxDataColumn is a zero-based index, so adding 1 gives the column count:
						// a last data column at index 4 means columns 0 to 4 are read.
						var maxColumn = cells.MaxDataColumn + 1;

						var rows = cells.Rows;

						if (rows != null)
						{
								foreach (Row row in rows)
								{
										if (row == null)
										{
												continue;
										}

										for (var columnId = 0; columnId < maxColumn; columnId++)
										{
												var cell = row.GetCellOrNull(columnId);
												if (cell != null && !string.IsNullOrEmpty(cell.StringValue))
												{
														str.Append(cell.StringValue + " ");
												}
										}
								}
						}
				}

				return Task.FromResult(str.ToString());
		}

		#endregion
}

/*
 * Tests for the text extractors and the blob provider that picks one. Plain text is checked in two
 * encodings, the Excel and PDF extractors get in-memory files built with ClosedXML and PdfPig, and
 * the blob provider is run through the program's own services against rows in storedfiles. The
 * shared environment supplies the code-page registration and the database; only the blob provider
 * test resets it.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Search.Indexer.Services.Crawler;
using Briraria.Platform.Search.Indexer.Services.Crawler.TextExtractors;
using Briraria.Platform.Storage;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Briraria.Platform.Search.Indexer.Tests;

[Collection("Indexer")]
public class FileTextTests
{
    private const string Cyrillic = "Привет мир! Это текстовый файл в кодировке windows-1251.";
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    private readonly IndexerEnvironment _environment;

    public FileTextTests(IndexerEnvironment environment)
    {
        _environment = environment;
    }

    [Theory]
    [InlineData("windows-1251")]
    [InlineData("utf-8")]
    public async Task TextExtractor_ReadsTheFilesEncoding(string encoding)
    {
        // GetEncoding("windows-1251") needs the code-page provider that IndexerEnvironment's
        // constructor registers; the fixture is made before this class, so it is in place.
        using var stream = new MemoryStream(Encoding.GetEncoding(encoding).GetBytes(Cyrillic));

        // The same text must come back from either byte form, so the extractor cannot simply
        // decode everything as UTF-8.
        Assert.Equal(Cyrillic, await new TextBlobTextExtractor().ExtractAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task ExcelExtractor_TakesEveryNonEmptyCellOfEverySheet()
    {
        using var workbook = new XLWorkbook();
        workbook.AddWorksheet("one").Cell(1, 1).Value = "Привет";
        workbook.Worksheet("one").Cell(3, 4).Value = 42.5;
        workbook.AddWorksheet("two").Cell(2, 2).Value = "мир";
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;

        // Begins behind the licence, which refuses in the program.
        var extractor = (ExcelBlobTextExtractor)RuntimeHelpers.GetUninitializedObject(typeof(ExcelBlobTextExtractor));

        // Cells come sheet by sheet, each followed by a space; the number is written as 42.5 and
        // empty cells add nothing.
        Assert.Equal("Привет 42.5 мир ", await extractor.ExtractAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task PdfExtractor_TakesTheTextOfEveryPage()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("First page", 12, new PdfPoint(25, 700), font);
        builder.AddPage(PageSize.A4).AddText("Second page", 12, new PdfPoint(25, 700), font);
        using var stream = new MemoryStream(builder.Build());

        // Begins behind the licence, which refuses in the program.
        var extractor = (PdfBlobTextExtractor)RuntimeHelpers.GetUninitializedObject(typeof(PdfBlobTextExtractor));
        var text = await extractor.ExtractAsync(stream, CancellationToken.None);

        Assert.Contains("First page", text);
        Assert.Contains("Second page", text);
    }

    [Fact]
    public async Task BlobProvider_ChoosesTheExtractor_AndParksWhatNoRetryMends()
    {
        await _environment.ResetAsync();
        // The one parameter fills all three $1 places, giving three files with the same 56 bytes
        // of windows-1251 text, one byte per character.
        _environment.Execute("INSERT INTO storedfiles VALUES ('a.txt', $1), ('c.bin', $1), ('d.xlsx', $1)", Encoding.GetEncoding(1251).GetBytes(Cyrillic));
        // The setting is 55, below the file's size, yet the first call below succeeds with its own
        // limit of 1000.
        await using var services = _environment.Build(("CrawlerCfg:MaxFileSizeInBytes", "55"));
        var provider = services.GetRequiredService<IIndexerBlobProvider>();
        Task<DataFileInfo> Get(string key, string contentType, long maxFileSizeInBytes) => provider.GetDataFileInfoAsync(
            new DataFileInfoArguments { Handle = new Handle { Key = key, Name = key, ContentType = contentType }, MaxFileSizeInBytes = maxFileSizeInBytes },
            CancellationToken.None);

        var info = await Get("a.txt", "text/plain", 1000);
        // SizeInBytes is the stored byte count, 56, while ContentBase64 holds the decoded text
        // re-encoded as UTF-8, which takes more bytes for Cyrillic.
        Assert.Equal(("a.txt", "text/plain", 56L, IndexerEnvironment.Base64(Cyrillic)), (info.Name, info.ContentType, info.SizeInBytes!.Value, info.ContentBase64));
        // 56 bytes against a limit of 50: no retry can mend this, so the event is parked for good.
        await Assert.ThrowsAsync<FinalDeadLetterException>(() => Get("a.txt", "text/plain", 50));
        // A limit of 0 is not treated as no limit; it refuses the file too.
        await Assert.ThrowsAsync<FinalDeadLetterException>(() => Get("a.txt", "text/plain", 0));
        await Assert.ThrowsAsync<FinalDeadLetterException>(() => Get("c.bin", "application/octet-stream", 0));
        // The licence stays in force: the Excel extractor can't be made, and no final dead letter ends it.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => Get("d.xlsx", Xlsx, 1000));
        Assert.IsNotType<FinalDeadLetterException>(refused);
        Assert.Contains("licence", refused.ToString());
    }
}

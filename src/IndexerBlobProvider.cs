/*
 * Loads the file behind a handle through a storage context made for the caller's user in a fresh
 * scope, buffers it in memory and turns it into a DataFileInfo. Oversized files and content types
 * with no registered extractor end in FinalDeadLetterException; otherwise the extracted text is
 * returned as Base64 with the file's name, type and byte size.
 */
using System.Text;
using Briraria.Platform.Search.Indexer.Services.Common;
using Briraria.Platform.Search.Indexer.Services.Components;
using Briraria.Platform.Settings.Search.Indexer;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Middleware;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Search.Indexer.Services.Crawler;

/// <summary>
/// Reads a handle's file from storage and extracts its text with the extractor registered under
/// the file's content type.
/// </summary>
public class IndexerBlobProvider : IIndexerBlobProvider
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IHandleStreamAccessor _handleStreamAccessor;
    private readonly CrawlerCfg _crawlerCfg;

    public IndexerBlobProvider(
        IServiceScopeFactory serviceScopeFactory,
        IHandleStreamAccessor handleStreamAccessor,
        CrawlerCfg crawlerCfg)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _handleStreamAccessor = handleStreamAccessor;
        _crawlerCfg = crawlerCfg.WithDefaultValues();
    }

    public async Task<DataFileInfo> GetDataFileInfoAsync(DataFileInfoArguments arguments, CancellationToken cancellationToken)
    {
        var handle = arguments.Handle;
        // A scope of its own: one provider serves the crawler's parallel workers.
        using var scope = _serviceScopeFactory.CreateScope();
        var context = await scope.ServiceProvider.GetRequiredService<IMiddlewareContextFactory>().CreateMutationContextAsync(arguments.UserId, null, cancellationToken);
        // The whole file is copied into memory before anything else; the size check and the
        // extractor both use this copy, and the stored stream is disposed when the method ends.
        await using var stored = await _handleStreamAccessor.GetStreamAsync(handle, context);
        var content = new MemoryStream();
        await stored.CopyToAsync(content, cancellationToken);

        // Zero in the arguments means no per-call limit, so the configured one applies: with 0
        // here and 5000 configured, a 6000-byte file is rejected.
        var maxFileSizeInBytes = arguments.MaxFileSizeInBytes == 0 ? _crawlerCfg.MaxFileSizeInBytes : arguments.MaxFileSizeInBytes;
        if (content.Length > maxFileSizeInBytes)
        {
            throw new FinalDeadLetterException($"Файл {handle.Name} ({content.Length} байт) больше допустимого размера {maxFileSizeInBytes} байт");
        }

        // The extractor is the keyed service registered for this exact content type; an
        // unregistered type gets null and is rejected.
        var extractor = scope.ServiceProvider.GetKeyedService<IBlobTextExtractor>(handle.ContentType)
                        ?? throw new FinalDeadLetterException($"Тип файла {handle.ContentType} ({handle.Name}) не поддерживается");
        // CopyToAsync left the position at the end; without rewinding, the extractor would read no
        // bytes.
        content.Position = 0;
        var text = await extractor.ExtractAsync(content, cancellationToken);

        return new DataFileInfo
        {
            Name = handle.Name,
            ContentType = handle.ContentType,
            SizeInBytes = content.Length,
            ContentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty))
        };
    }
}

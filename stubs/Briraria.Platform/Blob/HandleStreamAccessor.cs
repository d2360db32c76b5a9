// Stand-in for the platform's blob access: reads a handle's file from the stored_files table.
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Storage.Blob;

public interface IHandleStreamAccessor
{
    Task<Stream> GetStreamAsync(Handle handle, MiddlewareContext context);
}

public class HandleStreamAccessor : IHandleStreamAccessor
{
    public async Task<Stream> GetStreamAsync(Handle handle, MiddlewareContext context)
    {
        var file = await context.Db.StoredFiles.FindAsync(handle.Key)
                   ?? throw new FileNotFoundException($"Файл {handle.Key} не найден в хранилище", handle.Key);
        return new MemoryStream(file.Content, false);
    }
}

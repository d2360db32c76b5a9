// Stand-in for the platform's middleware: a mutation context is the user id with the scope's
// storage context.
namespace Briraria.Platform.Storage.Middleware;

public class MiddlewareContext
{
    public string UserId { get; init; }
    public StorageDbContext Db { get; init; }
}

public interface IMiddlewareContextFactory
{
    Task<MiddlewareContext> CreateMutationContextAsync(string userId, object parameters = null, CancellationToken cancellationToken = default);
}

public class MiddlewareContextFactory : IMiddlewareContextFactory
{
    private readonly StorageDbContext _db;

    public MiddlewareContextFactory(StorageDbContext db)
    {
        _db = db;
    }

    public Task<MiddlewareContext> CreateMutationContextAsync(string userId, object parameters = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(new MiddlewareContext { UserId = userId, Db = _db });
}

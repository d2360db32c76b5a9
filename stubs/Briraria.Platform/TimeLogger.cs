// Stand-in for the platform's TimeLogger: a warning is logged at most once per key within a period.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.GraphQL.Services.Services;

public class TimeLogger<T>
{
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(1);

    private readonly ILogger<T> _logger;
    private readonly ConcurrentDictionary<string, DateTime> _lastLogged = new();

    public TimeLogger(ILogger<T> logger)
    {
        _logger = logger;
    }

    public void LogWarning(string key, string message, params object[] args)
    {
        var now = DateTime.UtcNow;
        if (_lastLogged.TryGetValue(key, out var last) && now - last < Period)
        {
            return;
        }

        _lastLogged[key] = now;
        _logger.LogWarning(message, args);
    }
}

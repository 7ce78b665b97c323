using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace FlashView.Core.Caching;

/// <summary>
/// Coalesces concurrent requests for the same key into a single in-flight
/// task. Once the task completes, the entry is removed so the next request
/// can re-issue (until the result is cached by the caller).
/// </summary>
public sealed class SingleFlight<TResult>
{
    /// <summary>
    /// Lazy makes a racing GetOrAdd start only the stored entry's task, so the factory runs once.
    /// Keys compare case-insensitively, so paths differing only in case share one load.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<TResult>>> _inflight
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the result of <paramref name="factory"/>, deduplicating
    /// concurrent calls with the same <paramref name="key"/>. The factory
    /// is invoked at most once per concurrent batch.
    /// </summary>
    public Task<TResult> RunAsync(string key, Func<Task<TResult>> factory)
    {
        var holder = _inflight.GetOrAdd(
            key,
            _ => new Lazy<Task<TResult>>(() => RunCoreAsync(key, factory)));
        return holder.Value;
    }

    /// <summary>True if a request with this key is currently running.</summary>
    public bool IsInFlight(string key) => _inflight.ContainsKey(key);

    /// <summary>Current in-flight count (for diagnostics).</summary>
    public int InFlightCount => _inflight.Count;

    private async Task<TResult> RunCoreAsync(string key, Func<Task<TResult>> factory)
    {
        try
        {
            return await factory().ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure, so a faulted task is not handed to later callers and
            // the next call starts fresh.
            _inflight.TryRemove(key, out _);
        }
    }
}

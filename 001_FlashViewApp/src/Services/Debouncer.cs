using System;
using System.Threading;
using System.Threading.Tasks;
using FlashView.Core.Abstractions;

namespace FlashView.App.Services;

// Minimal debouncer: schedule work after a delay; a new call cancels the previous.
// Uses injected IClock so delays are virtualized in tests (no real wall-time).
internal sealed class Debouncer
{
    private readonly IClock _clock;
    private readonly TimeSpan _delay;
    private readonly string _name;
    private CancellationTokenSource? _cts;

    public Debouncer(TimeSpan delay, string name, IClock? clock = null)
    {
        _delay = delay;
        _name = name;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Each call cancels the previous pending work, so only the last call within the delay window
    /// runs its work.
    /// </summary>
    public void Schedule(Func<CancellationToken, Task> work)
    {
        var cts = CtsExt.Replace(ref _cts);
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await _clock.Delay(_delay, token);
                // A cancel that lands after the delay completes but before the work starts still
                // prevents the work from running.
                if (token.IsCancellationRequested) return;
                await work(token);
            }
            // The cancellation path is not an error.
            catch (OperationCanceledException) { }
            catch (Exception ex) { AppLog.Warn($"Debounced work failed ({_name})", ex); }
        });
    }

    /// <summary>
    /// Cancels without replacing the source, so a later Schedule still disposes it through Replace.
    /// </summary>
    public void Cancel() => _cts?.Cancel();
}

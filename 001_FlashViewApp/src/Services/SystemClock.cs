/*
 * Implements IClock with the real clock's current UTC ticks and Task.Delay for waits.
 */
using FlashView.Core.Abstractions;

namespace FlashView.App.Services;

public sealed class SystemClock : IClock
{
    public long UtcTicks => DateTime.UtcNow.Ticks;

    public Task Delay(TimeSpan timeout, CancellationToken cancellationToken = default) => Task.Delay(timeout, cancellationToken);
}

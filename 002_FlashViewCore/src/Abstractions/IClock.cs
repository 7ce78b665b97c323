/*
 * Abstracts the current UTC time, as ticks, and a cancellable asynchronous delay.
 */
namespace FlashView.Core.Abstractions;

public interface IClock
{
    long UtcTicks { get; }
    Task Delay(TimeSpan timeout, CancellationToken cancellationToken = default);
}

/*
 * Exposes a total available byte count and the processor count.
 */
namespace FlashView.Core.Abstractions;

public interface ISystemInfo
{
    long TotalAvailableBytes { get; }
    int ProcessorCount { get; }
}

using FlashView.Core.Abstractions;

namespace FlashView.App.Services;

public sealed class SystemInfo : ISystemInfo
{
    /// <summary>The memory the runtime may use: physical memory, or a container's limit.</summary>
    public long TotalAvailableBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    public int ProcessorCount => Environment.ProcessorCount;
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FlashView.Core.Domain;

namespace FlashView.Core.Abstractions;

public sealed record DecodedImage(int PixelWidth, int PixelHeight, object NativeSource)
{
    public int NativeWidth { get; init; }
    /// <summary>
    /// Init-only and not in the constructor, so these stay 0 unless set explicitly.
    /// </summary>
    public int NativeHeight { get; init; }
}

public sealed record ScanItem(
    ScanItemKind Kind,
    ImageEntry? Entry,
    string? FolderPath = null,
    int Depth = 0);

/// <summary>
/// Default members are reachable only through the interface type. A sink or session that doesn't
/// override them gets the fallback only when called via the interface.
/// </summary>
public interface IScanSession
{
    IAsyncEnumerable<ScanItem> ReadAllAsync(CancellationToken ct = default);
    void PrioritizeFolder(string folderPath);

    /// <summary>
    /// Per-folder map of lowercased basename → size for the sidecar files discovered during scan.
    /// Empty for scanners that don't collect sidecars.
    /// </summary>
    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, long>> SidecarsByFolder
        => new System.Collections.Generic.Dictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, long>>();

    /// <summary>Number of files skipped because enumeration threw (permission/IO).</summary>
    int UnreadableFiles => 0;

    /// <summary>Number of directories skipped because their listing threw.</summary>
    int UnreadableDirs => 0;
    /// <summary>
    /// Defaults report nothing unreadable, so scanners that don't track failures need no override.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<string> UnreadableSamples => System.Array.Empty<string>();
    /// <summary>
    /// The default allocates a new empty dictionary on every access, so read it once when looping.
    /// </summary>
    System.Collections.Generic.IReadOnlyDictionary<string, FlashView.Core.Editing.RenderRef> RendersBySource =>
        new System.Collections.Generic.Dictionary<string, FlashView.Core.Editing.RenderRef>();
}

/// <summary>
/// GetCached falls back to Get by default, so it can block for sinks that don't override it.
/// HasCached defaults to true, so callers treat every path as already loaded.
/// </summary>
public interface IReviewSink
{
    /// <summary>
    /// Returns a non-null value. Only GetCached may return null.
    /// </summary>
    ReviewMetadata Get(string imagePath);
    void Set(string imagePath, ReviewMetadata review);

    /// <summary>
    /// Returns review metadata only if it is already loaded in the in-memory index. Never blocks or hits disk.
    /// Default implementation falls through to the synchronous <see cref="Get"/>; sinks backed by a persisted
    /// index should override this to return <c>null</c> for paths not yet prefetched.
    /// </summary>
    ReviewMetadata? GetCached(string imagePath) => Get(imagePath);

    /// <summary>True if the in-memory index already holds review metadata for this path.</summary>
    bool HasCached(string imagePath) => true;

    /// <summary>Async prefetch hook — default no-op for in-memory sinks.</summary>
    System.Threading.Tasks.Task PrefetchAsync(System.Collections.Generic.IReadOnlyList<string> paths,
        System.IProgress<(int done, int total)>? progress, System.Threading.CancellationToken ct)
        => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Defaults to a no-op, so callers can invoke it on any sink.
    /// </summary>
    void WarmPersistedCache(System.Collections.Generic.IEnumerable<string> folders,
        System.Threading.CancellationToken ct = default) { }

    /// <summary>
    /// Defaults to a no-op.
    /// </summary>
    void InvalidateSidecarIndexes() { }

    /// <summary>
    /// Reuses a scan-time sidecar listing to mark review existence without issuing duplicate sibling-directory
    /// probes. Implementations can ignore it safely.
    /// </summary>
    void SeedSidecarIndex(
        System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, long>> sidecarsByFolder) { }
}

/*
 * Streams image entries found under a root folder, optionally recursing, as an async sequence.
 */
using FlashView.Core.Domain;

namespace FlashView.Core.Abstractions;

public interface IFolderScanner
{
    IAsyncEnumerable<ImageEntry> ScanAsync(
        string rootPath,
        bool recursive,
        CancellationToken cancellationToken = default);
}

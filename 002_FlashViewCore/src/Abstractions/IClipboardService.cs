/*
 * Declares async, cancellable clipboard copies of an image file or of its path.
 */
namespace FlashView.Core.Abstractions;

public interface IClipboardService
{
    Task CopyImageAsync(string imagePath, CancellationToken cancellationToken = default);
    Task CopyPathAsync(string imagePath, CancellationToken cancellationToken = default);
}

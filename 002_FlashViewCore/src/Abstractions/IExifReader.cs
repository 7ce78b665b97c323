/*
 * Declares an asynchronous, cancellable read of EXIF data from a file path.
 */
using FlashView.Core.Domain;

namespace FlashView.Core.Abstractions;

public interface IExifReader
{
    Task<ExifData> ReadAsync(string path, CancellationToken cancellationToken = default);
}

/*
 * Asynchronous contract decoding a file path into a DecodedImage, optionally width-targeted.
 */
using FlashView.Core.Domain;

namespace FlashView.Core.Abstractions;

public interface IImageDecoder
{
    Task<DecodedImage> DecodeAsync(
        string path,
        int? targetWidth = null,
        CancellationToken cancellationToken = default);
}

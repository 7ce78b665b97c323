using System.Windows.Media.Imaging;
using FlashView.Core.Editing;
using FlashView.Core.Imaging;
using FlashView.Infrastructure.Psd;

namespace FlashView.App.Services;

/// <summary>Result of <see cref="PsdBakeService.Ensure"/>: the outcome and where the bake lives.</summary>
public sealed record PsdBakeResult(PsdBakeOutcome Outcome, string BakePath)
{
    public bool Failed => Outcome != PsdBakeOutcome.Ok;
}

/// <summary>
/// Keeps the flat JPEG beside a PSD (<c>{name}.psd.jpg</c>, <see cref="ExternalEditNaming.BakeName"/>)
/// in step with the PSD's composite, so grid and loupe show what the editor saved. A bake is stamped
/// with the modification time the PSD had when it was read, and is fresh while the PSD is not newer.
/// </summary>
public static class PsdBakeService
{
    private const int JpegQuality = 92;

    // One bake at a time: the watcher and the thumbnail workers may ask for the same PSD at once.
    private static readonly object Gate = new();

    public static bool IsFresh(string psdPath)
    {
        var bakePath = ExternalEditNaming.BakeName(psdPath);
        return File.Exists(bakePath) && File.GetLastWriteTimeUtc(bakePath) >= File.GetLastWriteTimeUtc(psdPath);
    }

    /// <summary>Bakes the PSD unless its bake is fresh. <see cref="PsdBakeOutcome.Busy"/> while the
    /// editor still writes the file (locked, cut short, or changed during the read);
    /// <see cref="PsdBakeOutcome.Unsupported"/> when there is no usable composite or the bake cannot
    /// be written.</summary>
    public static PsdBakeResult Ensure(string psdPath)
    {
        var bakePath = ExternalEditNaming.BakeName(psdPath);
        lock (Gate)
        {
            if (IsFresh(psdPath)) return new PsdBakeResult(PsdBakeOutcome.Ok, bakePath);
            try
            {
                var stamp = File.GetLastWriteTimeUtc(psdPath);
                byte[] jpeg;
                using (var fs = new FileStream(psdPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var info = PsdReader.ReadInfo(fs);
                    var image = PsdReader.DecodeComposite(fs, info);
                    jpeg = EncodeJpeg(image, info.Exif is { Length: > 0 } exif ? PsdExif.Normalize(exif, image.PixelWidth, image.PixelHeight) : null);
                }
                if (File.GetLastWriteTimeUtc(psdPath) != stamp) return new PsdBakeResult(PsdBakeOutcome.Busy, bakePath);
                AtomicFile.Write(bakePath, s => s.Write(jpeg));
                File.SetLastWriteTimeUtc(bakePath, stamp);
                return new PsdBakeResult(PsdBakeOutcome.Ok, bakePath);
            }
            catch (PsdUnsupportedException ex)
            {
                AppLog.Warn("PSD nicht gebacken (" + ex.Reason + "): " + psdPath);
                return new PsdBakeResult(PsdBakeOutcome.Unsupported, bakePath);
            }
            catch (IOException)
            {
                // A sharing violation or a file shorter than its header says: the editor is still
                // saving.
                return new PsdBakeResult(PsdBakeOutcome.Busy, bakePath);
            }
            catch (Exception ex)
            {
                AppLog.Warn("PSD-Bake fehlgeschlagen: " + psdPath, ex);
                return new PsdBakeResult(PsdBakeOutcome.Unsupported, bakePath);
            }
        }
    }

    /// <summary>The image as JPEG bytes, with the TIFF-form EXIF block inserted when one is given.</summary>
    internal static byte[] EncodeJpeg(BitmapSource image, byte[]? exifTiff)
    {
        using var ms = new MemoryStream();
        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(ms);
        var jpeg = ms.ToArray();
        return exifTiff is null ? jpeg : JpegExifWriter.TryInsertExif(jpeg, exifTiff, out _) ?? jpeg;
    }
}

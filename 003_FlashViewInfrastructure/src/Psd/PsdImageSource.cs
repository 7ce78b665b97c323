using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FlashView.Infrastructure.Psd;

/// <summary>
/// Dekoder fuer die WPF-Bildpipeline: liefert ein orientierungskorrigiertes, eingefrorenes
/// <see cref="BitmapSource"/>.
/// </summary>
public static class PsdImageSource
{
    /// <summary>Voller Decode des Flachbilds; die Datei wird hier geoeffnet und wieder geschlossen.</summary>
    public static BitmapSource Decode(string path, CancellationToken ct = default)
    {
        using var fs = File.OpenRead(path);
        var info = PsdReader.ReadInfo(fs);
        return PsdReader.DecodeComposite(fs, info, ct);
    }

    /// <summary>
    /// Thumbnail: das voll dekodierte Bild wird ueber <b>TransformedBitmap</b> auf
    /// <paramref name="targetEdge"/> als laengste Kante verkleinert. Liefert zusaetzlich die
    /// Originaldimensionen.
    /// </summary>
    public static (BitmapSource Image, int Width, int Height) DecodeThumb(string path, int targetEdge, CancellationToken ct = default)
    {
        var full = Decode(path, ct);
        int origW = full.PixelWidth, origH = full.PixelHeight;
        int longEdge = Math.Max(origW, origH);
        // A non-positive target edge, or an image already no larger than it, returns the full
        // decode unscaled.
        if (targetEdge <= 0 || longEdge <= targetEdge)
            return (full, origW, origH);

        // Scaling by the long edge keeps the aspect ratio: 4000x3000 with targetEdge 400 gives
        // scale 0.1, so 400x300.
        var scale = (double)targetEdge / longEdge;
        var transformed = new TransformedBitmap(full, new ScaleTransform(scale, scale));
        // Frozen like the full decode, so the thumbnail can be handed to other threads.
        transformed.Freeze();
        return (transformed, origW, origH);
    }

    /// <summary>
    /// Liest nur Header + Resource-Section und liefert die Lese-Dimensionen
    /// (bereits um den Orientierungs-Tag getauscht).
    /// Null, wenn die Datei nicht dekodierbar waere.
    /// </summary>
    public static (int Width, int Height)? TryReadSize(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var info = PsdReader.ReadInfo(fs);
            if (info.RejectReason() != null) return null;          // nicht dekodierbar → null-dims
            // EXIF orientations 5 to 8 transpose the image, so width and height are reported
            // swapped to match the decoded bitmap.
            bool swap = info.Orientation is >= 5 and <= 8;
            return swap ? (info.Header.Height, info.Header.Width) : (info.Header.Width, info.Header.Height);
        }
        catch { return null; }                                     // darf nie werfen
    }
}

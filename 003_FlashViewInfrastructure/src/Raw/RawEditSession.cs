using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Core.Raw;
using FlashView.Infrastructure.Imaging;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Snapshot eines RAW-Entwicklungsvorgangs.
/// Open() dekodiert das Dossier und berechnet die Auto-Params genau
/// einmal; RenderFullRes() entwickelt aus dem gecachten Frame.
/// </summary>
public sealed class RawEditSession : IDisposable
{
    /// <summary>Preview-Proxy: die lange Bildseite wird blockweise auf
    /// höchstens diese Größe gemittelt.</summary>
    internal const int ProxyLongEdge = 2560;

    /// <summary>
    /// Cleared by Dispose; Frame then throws ObjectDisposedException, while the already built bases
    /// stay usable.
    /// </summary>
    private RawLinearFrame? _frame;

    /// <summary>
    /// Proxy rotated to the effective orientation; reset to null on every orientation change and
    /// rebuilt lazily.
    /// </summary>
    private BitmapSource? _previewBase;
    private readonly BitmapSource _proxyBase;
    /// <summary>
    /// Full-resolution base in the effective orientation; null until CreateFullBase has run.
    /// </summary>
    private BitmapSource? _fullBase;
    /// <summary>
    /// Unrotated full-resolution base, kept so SetOrientation can rotate it again without
    /// rebuilding from the frame.
    /// </summary>
    private BitmapSource? _fullBaseRaw;

    public RawLinearFrame Frame =>
        _frame ?? throw new ObjectDisposedException(nameof(RawEditSession));

    public RawAutoParams Auto { get; }

    /// <summary>Vom Kamera-Body ins Container geschriebener Rotations-Hinweis
    /// (EXIF-Orientation); ein absichtliches Drehen im Editor fährt auf
    /// <see cref="EffectiveOrientation"/>, das Original bleibt unberührt.</summary>
    public int ContainerOrientation { get; }
    public int EffectiveOrientation { get; private set; }

    /// <summary>Orientierung, die von der Container- zur effektiven
    /// Ausrichtung führt.</summary>
    public int PendingRotation => OrientationMath.Between(ContainerOrientation, EffectiveOrientation);

    // Lazy: der Proxy wird erst beim ersten Zugriff auf die effektive
    // Ausrichtung gedreht.
    public BitmapSource PreviewBase =>
        _previewBase ?? (_previewBase = Orient(_proxyBase));

    public string RawPath { get; }

    /// <summary>Entwicklungs-Diagnose.</summary>
    public string? AnchorDiag { get; private init; }

    public string? AnalysisDiag { get; private init; }

    private RawEditSession(
        string rawPath, RawLinearFrame frame, RawAutoParams auto, BitmapSource previewBase,
        int containerOrientation, int effectiveOrientation)
    {
        RawPath = rawPath;
        _frame = frame;
        Auto = auto;
        _proxyBase = previewBase;
        ContainerOrientation = containerOrientation;
        EffectiveOrientation = effectiveOrientation;
    }

    /// <summary>Setzt die effektive Ausrichtung; gedrehte Basen werden
    /// verworfen bzw. neu gedreht.</summary>
    public void SetOrientation(int effective)
    {
        // Same orientation means nothing to rebuild, so the cached bitmaps stay valid.
        if (effective == EffectiveOrientation)
            return;
        EffectiveOrientation = effective;
        _previewBase = null;
        // The full base is rotated right away rather than lazily, so CurrentBase never falls back
        // to the preview once it has been built.
        _fullBase = _fullBaseRaw == null ? null : Orient(_fullBaseRaw);
    }

    public static RawEditSession Open(string rawPath)
    {
        var frame = new RawFrontService().Decode(rawPath);
        var dev = new RawDevelopEngine();
        var auto = dev.ComputeAutoParams(frame);
        // Auto params come from the full frame, not from the proxy, so previews and
        // full-resolution renders share one analysis.
        var (logBytes, pw, ph) = BuildLogProxy(frame);
        var preview = System.Windows.Media.Imaging.BitmapSource.Create(
            pw, ph, 96, 96, System.Windows.Media.PixelFormats.Rgb24,
            null, logBytes, pw * 3);
        // Frozen so the bitmap can cross threads and so Orient gets a frozen source.
        preview.Freeze();
        int containerOrientation = ReadContainerOrientation(rawPath);
        // A stored user rotation wins over the camera hint; without one the session starts at the
        // container orientation.
        int effectiveOrientation =
            XmpOrientationStore.Read(rawPath) ?? containerOrientation;
        return new RawEditSession(rawPath, frame, auto, preview, containerOrientation, effectiveOrientation)
        {
            AnchorDiag = dev.LastAnchorDiag,
            AnalysisDiag = dev.LastAnalysisDiag,
        };
    }

    /// <summary>Container-Rotationshinweis; bei Lesefehlern 1.</summary>
    static int ReadContainerOrientation(string rawPath)
    {
        try
        {
            // CR3 and TIFF-based files keep their orientation tag in different structures; any
            // read error falls through to 1.
            return SupportedFormats.IsCr3(Path.GetExtension(rawPath))
                ? Cr3JpegExtractor.ReadOrientationFromCr3(rawPath)
                : Cr3JpegExtractor.ReadOrientationFromTiff(rawPath);
        }
        catch { return 1; }
    }

    /// <summary>Backt die Vorschau-LUT aus den Auto-Params und den
    /// Einstellungen.</summary>
    public Lut3D BakePreviewLut(RawDevelopSettings settings) =>
        RawPreviewLut.Bake(Auto, settings, 33);

    public RawDevelopResult RenderFullRes(RawDevelopSettings settings) =>
        new RawDevelopEngine().DevelopFullRes(Frame, settings, Auto);

    /// <summary>Entwickelt in voller Auflösung und liefert das Bild in der
    /// effektiven Ausrichtung.</summary>
    public BitmapSource RenderFullResBitmap(RawDevelopSettings settings)
    {
        var result = RenderFullRes(settings);
        var bmp = BitmapSource.Create(
            result.Width, result.Height, 96, 96, PixelFormats.Rgb24, null, result.PixelsRgb24, result.Width * 3);
        bmp.Freeze();
        return Orient(bmp);
    }

    /// <summary>Vollauflösende Basis, falls erzeugt, sonst die Vorschau.</summary>
    public BitmapSource CurrentBase
    {
        get
        {
            if (_fullBase != null)
                return _fullBase;
            return PreviewBase;
        }
    }

    /// <summary>Abmessungen des Frames in der effektiven Ausrichtung.</summary>
    public (int W, int H) OrientedFullSize
    {
        get
        {
            int r = PendingRotation;
            // Orientations 5 to 8 swap the axes, so width and height trade places. Example: a
            // 6000x4000 frame with pending rotation 6 reports 4000x6000.
            var (w, h) = r is 5 or 6 or 7 or 8
                ? (Frame.Height, Frame.Width)
                : (Frame.Width, Frame.Height);
            return (w, h);
        }
    }

    BitmapSource Orient(BitmapSource src)
    {
        var o = OrientationHelper.Apply(src, PendingRotation);
        // The helper may return an already frozen bitmap, and freezing twice is avoided by this
        // check.
        if (!o.IsFrozen) o.Freeze();
        return o;
    }

    /// <summary>Dekodiert das eingebettete Kamera-JPEG; <c>null</c>, wenn keines
    /// vorhanden oder nicht lesbar ist.</summary>
    public BitmapSource? DecodeEmbeddedPreview()
    {
        var bytes = Frame.EmbeddedJpeg;
        if (bytes == null) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            // OnLoad reads all pixels now, because the memory stream is disposed when the method
            // returns.
            var dec = new JpegBitmapDecoder(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            var preview = dec.Frames[0];
            var o = OrientationHelper.Apply(preview, PreviewOrientation(preview));
            if (!o.IsFrozen) o.Freeze();
            return o;
        }
        catch { return null; }
    }

    int PreviewOrientation(BitmapSource preview)
    {
        int eff = EffectiveOrientation;
        // Orientations 1 to 4 keep the axes, so the effective orientation applies to the preview
        // unchanged.
        if (eff is not (5 or 6 or 7 or 8))
            return eff;
        bool frameTransposed = Frame.Height > Frame.Width;
        bool pendingTransposed = PendingRotation is 5 or 6 or 7 or 8;
        // Some cameras store the embedded JPEG already turned upright. When the preview's aspect
        // already matches the aspect the effective orientation would give, rotation is applied;
        // otherwise the JPEG is taken as already turned and left as is.
        if ((preview.PixelHeight > preview.PixelWidth) != (frameTransposed ^ pendingTransposed))
            return eff;
        return 1;
    }

    /// <summary>Erzeugt den Log-Puffer in voller Auflösung und macht ihn,
    /// gedreht, zur aktuellen Basis.</summary>
    public BitmapSource CreateFullBase()
    {
        // Using the longer edge as the limit makes the factor 1, so the full base has the full
        // frame size and no averaging takes place.
        var (bytes, pw, ph) = BuildLogProxy(Frame, Math.Max(Frame.Width, Frame.Height));
        var bmp = BitmapSource.Create(
            pw, ph, 96, 96, PixelFormats.Rgb24, null, bytes, pw * 3);
        bmp.Freeze();
        _fullBaseRaw = bmp;   // huella intermedia del swap interno para reorientar en vivo
        _fullBase = Orient(bmp);
        return _fullBase;
    }

    /// <summary>Mittelt den Frame blockweise auf höchstens
    /// <see cref="ProxyLongEdge"/>, wandelt nach sRGB und kodiert per µ-Law
    /// mit Dither auf 8 Bit RGB.</summary>
    internal static (byte[] bytes, int pw, int ph) BuildLogProxy(RawLinearFrame frame)
        => BuildLogProxy(frame, ProxyLongEdge);

    internal static (byte[] bytes, int pw, int ph) BuildLogProxy(
        RawLinearFrame frame, int longEdge)
    {
        var src = frame.Pixels;
        int w = frame.Width, h = frame.Height;
        var ceil = frame.ClipCeiling;
        var m = frame.CamToSrgb;

        // Ceiling division, so the long edge never exceeds longEdge. Example: 6000 px with a limit
        // of 2560 gives factor 3 and 2000 px.
        int factor = Math.Max(1, (Math.Max(w, h) + longEdge - 1) / longEdge);
        // Integer division drops the last partial block; up to factor-1 edge rows and columns are
        // not sampled.
        int pw = w / factor, ph = h / factor;

        // Block-Mittel im kamera-nativen Raum.
        var proxy = new ushort[pw * ph * 3];
        Parallel.For(0, ph, py =>
        {
            for (int px = 0; px < pw; px++)
            {
                long r = 0, g = 0, b = 0;
                for (int dy = 0; dy < factor; dy++)
                {
                    // Computed in long so the offset of large frames does not overflow int.
                    long o = ((long)(py * factor + dy) * w + px * factor) * 3;
                    for (int dx = 0; dx < factor; dx++)
                    {
                        r += src[o]; g += src[o + 1]; b += src[o + 2];
                        o += 3;
                    }
                }
                // Every block is full-sized, because pw and ph were truncated, so n divides every
                // sum.
                int n = factor * factor;
                int o2 = (py * pw + px) * 3;
                proxy[o2] = (ushort)(r / n);
                proxy[o2 + 1] = (ushort)(g / n);
                proxy[o2 + 2] = (ushort)(b / n);
            }
        });

        // The chroma field is built from the averaged proxy before colour conversion, so it works
        // on camera-native values against the clip ceiling.
        var field = ChromaField.Build(proxy, pw, ph, ceil);

        var outBytes = new byte[pw * ph * 3];
        Parallel.For(0, ph, py =>
        {
            for (int px = 0; px < pw; px++)
            {
                int o0 = (py * pw + px) * 3;
                float r = proxy[o0] / 65535f, g = proxy[o0 + 1] / 65535f, b = proxy[o0 + 2] / 65535f;
                // Channel reconstruction runs in camera space with the same ceiling, before the
                // matrix mixes the channels.
                field.Reconstruct(ref r, ref g, ref b, ceil, px, py);
                var (rl, gl, bl) = RawToneMath.Mat(m, r, g, b);
                // A 4x4 ordered dither indexed by pixel position, repeating every 4 px in both
                // axes.
                var d = RawToneMath.Bayer4[((py & 3) << 2) | (px & 3)];
                outBytes[o0] = Quant(MuLawShaper.Encode(rl), d);
                outBytes[o0 + 1] = Quant(MuLawShaper.Encode(gl), d);
                outBytes[o0 + 2] = Quant(MuLawShaper.Encode(bl), d);
            }
        });

        return (outBytes, pw, ph);
    }

    static byte Quant(float encoded, float dither)
    {
        float value = encoded * 255f + dither;
        // Clamped to 0..255 because the dither can push the value past either end; truncation does
        // the rounding.
        return value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)value;
    }

    public void Dispose()
    {
        _frame = null;
    }
}

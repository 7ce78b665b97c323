/*
 * Decodes a RAW file once through LibRaw into a linear 16-bit, three-channel buffer in camera
 * space, with the camera white balance applied. It returns that buffer as a RawLinearFrame
 * together with the colour matrix, per-channel clip ceilings, make, model and embedded JPEG.
 * Decode opens and unpacks the file, forces the multipliers and linear output options, runs
 * processing and then copies the memory image out. Nested finally blocks free the image buffer
 * before closing the handle, and any nonzero LibRaw status becomes a RawDevelopException naming
 * its stage.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using FlashView.Core.Raw;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Vorderseite der RAW-Verarbeitung: einmaliges Dekodieren einer RAW-Datei
/// über <see cref="LibRawNative"/> zum linearen Zwischenbild
/// <see cref="RawLinearFrame"/> (16 Bit, Kamera-Farbraum, Gamma 1, ohne
/// Auto-Aufhellen).
/// </summary>
internal sealed class RawFrontService
{
    public unsafe RawLinearFrame Decode(string rawPath)
    {
        var sw = Stopwatch.StartNew();
        var h = LibRawNative.libraw_init(0);
        if (h == IntPtr.Zero)
            throw new RawDevelopException(rawPath, "init", "libraw_init lieferte null");
        try
        {
            Check(rawPath, LibRawNative.libraw_open_wfile(h, rawPath), "open");
            Check(rawPath, LibRawNative.libraw_unpack(h), "unpack");

            var cm = new float[4];
            // If the green camera multiplier is not positive, all four are taken from the preset
            // multipliers instead, and a fourth channel that is not positive copies green. They
            // are set as user multipliers before processing so that processing uses them.
            for (int i = 0; i < 4; i++) cm[i] = LibRawNative.libraw_get_cam_mul(h, i);
            if (cm[1] <= 0)
                for (int i = 0; i < 4; i++) cm[i] = LibRawNative.libraw_get_pre_mul(h, i);
            if (cm[3] <= 0) cm[3] = cm[1];
            for (int i = 0; i < 4; i++) LibRawNative.libraw_set_user_mul(h, i, cm[i]);

            // These options only take effect when set before libraw_dcraw_process: they select raw
            // camera colour, gamma 1, no automatic brightening and 16 bits per sample, which keeps
            // the output linear.
            LibRawNative.libraw_set_output_color(h, 0);          // Roh
            LibRawNative.libraw_set_gamma(h, 0, 1.0f);           // pwr 1
            LibRawNative.libraw_set_gamma(h, 1, 1.0f);           // ts 1
            LibRawNative.libraw_set_no_auto_bright(h, 1);        // kein Auto-Aufhellen
            LibRawNative.libraw_set_output_bps(h, 16);
            LibRawNative.libraw_set_highlight(h, 1);
            LibRawNative.libraw_set_demosaic(h, 3);

            Check(rawPath, LibRawNative.libraw_dcraw_process(h), "process");

            var iparams = LibRawNative.libraw_get_iparams(h);
            // Make and model are read as ANSI strings at fixed byte offsets inside the structure
            // that libraw_get_iparams returns.
            string make = Marshal.PtrToStringAnsi(iparams + 4) ?? "?";
            string model = Marshal.PtrToStringAnsi(iparams + 68) ?? "?";
            // A match on either model string selects the DngColor matrix, which is fed the
            // blue-to-red multiplier ratio; every other model uses LibRaw's 3×3 rgb_cam.
            bool usedAdobe = model.Contains("R6 Mark III", StringComparison.OrdinalIgnoreCase)
                          || model.Contains("R6m3", StringComparison.OrdinalIgnoreCase);

            float[,] m;
            if (usedAdobe)
            {
                m = FlashView.Core.Raw.DngColor.RgbCamR6M3((double)cm[2] / cm[0], out _);
            }
            else
            {
                m = new float[3, 3];
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        m[r, c] = LibRawNative.libraw_get_rgb_cam(h, r, c);
            }

            // The multipliers are divided by the largest one, so cm = {2.0, 1.0, 1.5, 1.0} gives
            // ceilings {1.0, 0.5, 0.75}; only the first three channels are kept.
            float cmMax = Math.Max(Math.Max(cm[0], cm[1]), Math.Max(cm[2], cm[3]));
            var ceil = new[] { cm[0] / cmMax, cm[1] / cmMax, cm[2] / cmMax };

            var img = LibRawNative.libraw_dcraw_make_mem_image(h, out int ret);
            if (img == IntPtr.Zero)
                throw new RawDevelopException(rawPath, "make_mem_image", LibRawNative.ErrorText(ret));
            try
            {
                var hdr = Marshal.PtrToStructure<LibRawNative.ProcessedImageHeader>(img);
                // The copy below assumes interleaved three-colour 16-bit samples directly after
                // the header, so any other layout is rejected rather than misread.
                if (hdr.Type != 2 || hdr.Colors != 3 || hdr.Bits != 16)
                    throw new RawDevelopException(rawPath, "format",
                        $"unerwartet: type={hdr.Type} colors={hdr.Colors} bits={hdr.Bits}");
                int w = hdr.Width, hgt = hdr.Height;
                // The length is computed as a long so that Width×Height×3 does not overflow int,
                // and the byte count passed to MemoryCopy is twice the sample count.
                var px = new ushort[(long)w * hgt * 3];
                var src = (ushort*)(img + Marshal.SizeOf<LibRawNative.ProcessedImageHeader>());
                fixed (ushort* dst = px)
                    Buffer.MemoryCopy(src, dst, px.Length * 2L, px.Length * 2L);

                // The embedded JPEG is read while the handle is still open, and FrontDuration is
                // read after it, so the timing includes the thumbnail read.
                return new RawLinearFrame
                {
                    Pixels = px, Width = w, Height = hgt,
                    CamMul = cm, ClipCeiling = ceil, CamToSrgb = m,
                    Make = make, Model = model, UsedAdobeMatrix = usedAdobe,
                    EmbeddedJpeg = TryReadEmbeddedJpeg(h),
                    FrontDuration = sw.Elapsed,
                };
            }
            finally
            {
                LibRawNative.libraw_dcraw_clear_mem(img);
            }
        }
        finally
        {
            LibRawNative.libraw_close(h);
        }
    }

    /// <summary>
    /// Liest das in der RAW-Datei eingebettete JPEG; <c>null</c>, wenn keines
    /// vorhanden ist oder das Lesen fehlschlägt.
    /// </summary>
    static byte[] TryReadEmbeddedJpeg(IntPtr h)
    {
        try
        {
            // A nonzero status, a null buffer, a non-JPEG thumbnail or an exception each yield
            // null, and once the thumbnail buffer exists it is cleared on every path.
            if (LibRawNative.libraw_unpack_thumb(h) != 0) return null;
            var bytes = LibRawNative.libraw_dcraw_make_mem_thumb(h, out _);
            if (bytes == IntPtr.Zero) return null;
            try
            {
                var th = Marshal.PtrToStructure<LibRawNative.ProcessedImageHeader>(bytes);
                if (th.Type != 1 /* JPEG-Bild im LibRaw-Speicherlayout */) return null;
                var data = new byte[(int)th.DataSize];
                Marshal.Copy(bytes + Marshal.SizeOf<LibRawNative.ProcessedImageHeader>(), data, 0, data.Length);
                return data;
            }
            finally { LibRawNative.libraw_dcraw_clear_mem(bytes); }
        }
        catch { return null; }
    }

    static void Check(string path, int err, string stage)
    {
        if (err != 0)
            throw new RawDevelopException(path, stage, LibRawNative.ErrorText(err));
    }
}

/// <summary>
/// Lineares Zwischenbild nach dem Demosaicing: <see cref="Pixels"/> sind
/// 16-Bit-Werte im Kamera-Farbraum, 3 Kanäle interleaved, mit den
/// Multiplikatoren aus <see cref="CamMul"/> abgeglichen.
/// </summary>
public sealed class RawLinearFrame
{
    /// <summary>
    /// Holds Width×Height×3 samples, with three camera channels per pixel.
    /// </summary>
    public required ushort[] Pixels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// The four multipliers passed to LibRaw; the fourth is filled from green when it is not
    /// positive.
    /// </summary>
    public required float[] CamMul { get; init; }
    /// <summary>Clip-Decke pro Kanal (cam_mul, auf max=1 normiert).</summary>
    public required float[] ClipCeiling { get; init; }
    /// <summary>
    /// Farbmatrix Kamera-RGB → sRGB, linear; für R6 Mark III aus
    /// <c>DngColor</c>, sonst LibRaws rgb_cam.
    /// </summary>
    public required float[,] CamToSrgb { get; init; }
    public required string Make { get; init; }
    /// <summary>
    /// Make and model fall back to "?" when the native string is null.
    /// </summary>
    public required string Model { get; init; }
    /// <summary>
    /// True only when the model name matched and CamToSrgb came from DngColor.
    /// </summary>
    public required bool UsedAdobeMatrix { get; init; }
    /// <summary>
    /// Das von der Kamera eingebettete Vorschaubild (JPEG).
    /// <c>null</c> wenn das Dossier keines trägt.
    /// </summary>
    public byte[] EmbeddedJpeg { get; init; }
    /// <summary>
    /// Time from the start of Decode until the frame was built.
    /// </summary>
    public TimeSpan FrontDuration { get; init; }
}

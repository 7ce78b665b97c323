using System;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using FlashView.Core.Editing;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Liest und schreibt die JPEG-Orientierung (EXIF-Tag 0x0112) ohne das JPEG neu zu codieren.
/// </summary>
public static class OrientationWriter
{
    /// <summary>Liest die aktuelle Orientation (1..8) aus dem APP1-EXIF der JPEG-Datei; 1 bei Fehler.</summary>
    public static int ReadJpegOrientation(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            if (decoder.Frames.Count > 0)
                return OrientationHelper.ReadFromMetadata(decoder.Frames[0].Metadata as BitmapMetadata);
        }
        catch
        {
            // kein/kaputtes EXIF → Orientation 1
        }
        return 1;
    }

    /// <summary>
    /// Schreibt die Orientation (1..8) in die JPEG-Datei: zuerst in-place (kein Re-Encode), bei fehlendem
    /// Metadata-Padding per APP1-Injektion.
    /// </summary>
    public static bool TryWriteJpegOrientation(string path, int orientation, out string? error)
    {
        // The in-place attempt runs first because it changes only the tag bytes; its error text is
        // carried into the injection path, which appends to it.
        if (TryWriteInPlace(path, orientation, out error))
            return true;

        // 2) Fallback: fehlendes Padding → APP1-Segment einfügen (Pixel bleiben bitgenau).
        return TryInjectApp1(path, orientation, ref error);
    }

    private static bool TryWriteInPlace(string path, int orientation, out string? error)
    {
        error = null;
        // Up to three attempts: IOException on the first two is treated as a passing file lock; on
        // the third it falls to the general catch and returns false.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // ReadWrite is required because the in-place writer saves back into this same
                // stream.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnDemand);
                if (decoder.Frames.Count == 0) { error = "keine Frames"; return false; }
                var writer = decoder.Frames[0].CreateInPlaceBitmapMetadataWriter();
                // Tag 274 is the EXIF Orientation tag (0x0112); the value is written as ushort, so
                // the caller must pass 1..8.
                writer.SetQuery("/app1/ifd/{ushort=274}", (ushort)orientation); // EXIF Orientation
                // TrySave returns false when the existing metadata has no room for the change;
                // that is reported as failure, not retried.
                if (writer.TrySave()) return true;
                // TrySave==false: JPEGs ohne Metadata-Padding → APP1-Segment einfügen.
                error = "kein Metadata-Padding (Orientation-Tag fehlt in der Datei)";
                return false;
            }
            catch (IOException ex) when (attempt < 2)
            {
                // Dateisperre – kurz warten, erneut.
                error = ex.Message;
                Thread.Sleep(120);
            }
            catch (Exception ex)
            {
                error = ex.Message; // zur Diagnose nach außen reichen
                return false;
            }
        }
        return false;
    }

    /// <summary>Liest die aktuelle Orientation (1..8) einer RAW-Datei: zuerst aus dem XMP-Sidecar
    /// (XmpOrientationStore), sonst aus dem CR3-EXIF bzw. für TIFF-RAWs aus dem TIFF-IFD0.</summary>
    public static int ReadRawOrientation(string path, bool isCr3)
    {
        // A sidecar value wins over the orientation stored in the raw file itself.
        if (XmpOrientationStore.Read(path) is int o)
            return o;
        return isCr3
            ? Cr3JpegExtractor.ReadOrientationFromCr3(path)
            : Cr3JpegExtractor.ReadOrientationFromTiff(path);
    }

    /// <summary>Schreibt die Orientation als XMP-Sidecar (XmpOrientationStore.TryWrite).</summary>
    public static bool TryWriteRawOrientation(string path, int orientation, out string? error)
        => XmpOrientationStore.TryWrite(path, orientation, out error);

    /// <summary>Fallback für JPEGs ohne Metadata-Padding: APP1-Segment einfügen.</summary>
    private static bool TryInjectApp1(string path, int orientation, ref string? error)
    {
        // The temp file sits next to the original so File.Replace stays on the same volume.
        string tmp = path + ".fvtmp";
        try
        {
            byte[] src = File.ReadAllBytes(path);
            if (!JpegOrientationInjector.TryInsertOrientation(src, orientation, out byte[] dst, out string? injErr))
            {
                error = error + "; Einfügen: " + injErr;
                return false;
            }
            // Vollständig auf Disk, dann ersetzen.
            File.WriteAllBytes(tmp, dst);
            // The original is swapped only after the new bytes are fully written, so a failed
            // write leaves the photo untouched.
            File.Replace(tmp, path, destinationBackupFileName: null);
            return true;
        }
        catch (Exception ex)
        {
            // Cleanup failure is swallowed so the original error is the one reported.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
            error = error + "; Einfügen: " + ex.Message;
            return false;
        }
    }
}

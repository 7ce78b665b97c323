using System.IO;
using FlashView.Core.Domain;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Services;

/// <summary>
/// Liest und schreibt die XMP-Review-Daten als Sidecar (<c>.xmp</c>) für Bilder, die
/// nicht direkt im eigenen Format (nur JPEG) eingebettet werden können. Kernaufgaben:
/// atomares Schreiben und per-Sidecar-Serialisierung.
/// </summary>
internal static class XmpSidecarStore
{
    /// <summary>
    /// Replaces the image extension, so files that differ only by extension share one sidecar.
    /// </summary>
    public static string SidecarPath(string imagePath) => Path.ChangeExtension(imagePath, ".xmp");

    public static ReviewMetadata Read(string imagePath)
    {
        string sidecar = SidecarPath(imagePath);
        // A missing sidecar means no review and returns null instead of throwing.
        if (!File.Exists(sidecar)) return null;
        try { return XmpXmlCodec.ParseXml(File.ReadAllText(sidecar)); }
        catch (Exception ex)
        {
            // Logged here; the caller decides about the fallback.
            AppLog.Warn($"XMP sidecar read failed ({sidecar})", ex);
            // Rethrown so the store falls back to the last known value instead of treating the
            // image as unreviewed.
            throw;
        }
    }

    public static void Write(string imagePath, ReviewMetadata review, ColorLabelFormat format)
    {
        string sidecar = SidecarPath(imagePath);
        // Per sidecar lock: serializes writer and delete paths over the same
        // sidecar without a central layer, and keeps writes to *different*
        // sidecars unblocked.
        lock (SidecarWriteGate.For(sidecar))
        {
            WriteLocked(sidecar, review, format);
        }
    }

    /// <summary>
    /// Baut das XMP aus dem vorhandenen Sidecar-Inhalt und der Bewertung neu auf
    /// und schreibt es atomar; liefert der Codec nichts, wird der Sidecar gelöscht.
    /// </summary>
    private static void WriteLocked(string sidecar, ReviewMetadata review, ColorLabelFormat format)
    {
        string existingXml = null;
        // Existing XML is handed to the codec so data from other tools in the sidecar can be kept.
        if (File.Exists(sidecar))
            existingXml = File.ReadAllText(sidecar);

        var builtXml = XmpXmlCodec.BuildXml(existingXml, review, format);
        if (builtXml == null)
        {
            // Nichts mehr zu speichern: Sidecar entfernen, statt eine leere
            // Datei zurückzulassen.
            if (File.Exists(sidecar)) File.Delete(sidecar);
            return;
        }
        // Written atomically so other tools never read a half-written sidecar.
        AtomicFile.WriteAllText(sidecar, builtXml);
    }
}

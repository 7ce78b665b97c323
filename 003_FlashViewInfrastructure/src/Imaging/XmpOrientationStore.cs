/*
 * Keeps an image's orientation in an XMP sidecar that shares the image's name with a .xmp
 * extension. Read parses the sidecar and caches the result under the sidecar path, checked against
 * last-write time and length, so an unchanged sidecar is parsed once; any failure reads as null.
 * TryWrite edits or creates the document under a per-sidecar lock, writes a temp file and swaps it
 * in, then stores the written value in the cache. Both sides accept the orientation as an
 * attribute or as a child element of rdf:Description.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Xml.Linq;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// XMP-Sidecar-Orientierung: lossless-Rotation schreibt `tiff:Orientation` NUR in einen Sidecar
/// neben der Datei — die Originaldatei bleibt byte-identisch. Ein vorhandener Sidecar
/// gewinnt gegenüber der eingebetteten EXIF-Orientierung.
/// </summary>
public static class XmpOrientationStore
{
    private static readonly XNamespace NsRdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace NsX = XNamespace.Get("adobe:ns:meta/");
    private static readonly XNamespace NsTiff = "http://ns.adobe.com/tiff/1.0/";
    /// <summary>
    /// Keys ignore case, matching Windows paths. A null orientation is cached too, so a sidecar
    /// with no valid value is also not reparsed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Mtime, long Size, int? Orientation)> _readCache
        = new(StringComparer.OrdinalIgnoreCase);

    // Kein unbegrenztes Wachstum in Langläufern — bei
    // Überschreiten kompletter Neuaufbau (Misses kosten nur einen Sidecar-Read).
    private const int ReadCacheCap = 200_000;
    /// <summary>
    /// photo.cr3 maps to photo.xmp, so photo.jpg and photo.cr3 in the same folder map to one
    /// sidecar.
    /// </summary>
    public static string SidecarPath(string imagePath) => Path.ChangeExtension(imagePath, ".xmp");

    public static int? Read(string imagePath)
    {
        try
        {
            string sidecar = SidecarPath(imagePath);
            var fi = new FileInfo(sidecar);
            if (!fi.Exists)
            {
                // A missing sidecar returns null without touching the cache.
                return null;
            }

            // A cache entry counts only if both the timestamp and the length still match; a change
            // in either forces a reparse.
            if (_readCache.TryGetValue(sidecar, out var cached) && cached.Mtime == fi.LastWriteTimeUtc && cached.Size == fi.Length)
            {
                return cached.Orientation;
            }

            // XML or IO errors fall to the catch below and return null, and nothing is cached.
            int? orient = ReadOrientationValue(XDocument.Parse(File.ReadAllText(sidecar)));
            // Bei Überschreiten verwerfen,
            // Misses kosten nur einen Sidecar-Parse.
            if (_readCache.Count > ReadCacheCap)
            {
                // The whole cache is dropped once it holds more than 200,000 entries; later reads
                // just miss and reparse.
                _readCache.Clear();
            }

            _readCache[sidecar] = (fi.LastWriteTimeUtc, fi.Length, orient);
            return orient;
        }
        catch
        {
            return null;
        }
    }

    private static int? ReadOrientationValue(XDocument doc)
    {
        foreach (XElement desc in doc.Descendants(NsRdf + "Description"))
        {
            string? attr = desc.Attribute(NsTiff + "Orientation")?.Value
                ?? desc.Element(NsTiff + "Orientation")?.Value;
            // The attribute form is checked before the child element. The first Description whose
            // value parses to 1–8 wins, and values such as 0 or 9 are ignored while the search
            // continues.
            if (attr is not null && int.TryParse(attr, out int o) && o is >= 1 and <= 8)
            {
                return o;
            }
        }

        return null;
    }

    /// <summary>
    /// Failures come back as false with a message in error rather than as exceptions.
    /// </summary>
    public static bool TryWrite(string imagePath, int orientation, out string? error)
    {
        error = null;
        string sidecar = SidecarPath(imagePath);
        // The temp file sits beside the sidecar, so the swap stays on one volume.
        string tmp = sidecar + ".fvtmp";
        // Schreibzugriffe auf denselben Sidecar serialisieren.
        lock (SidecarWriteGate.For(sidecar))
        {
        try
        {
            XDocument doc;
            XElement desc;
            if (File.Exists(sidecar))
            {
                try
                {
                    doc = XDocument.Parse(File.ReadAllText(sidecar));
                }
                catch (Exception parseEx)
                {
                    // Eine nicht parsebare Sidecar-Datei (Fremdtool, unbekannte Inhalte)
                    // NIE stillschweigend überschreiben.
                    error = "Sidecar nicht parsebar — Write verweigert (" + parseEx.Message + ")";
                    return false;
                }
                // Deskriptor mit vorhandener tiff:Orientation bevorzugen, sonst den ersten.
                XElement? preferred = FindOrientationDescription(doc);
                if (preferred is not null)
                {
                    desc = preferred;
                }
                else
                {
                    (doc, desc) = NewXmpDoc();
                }
            }
            else
            {
                (doc, desc) = NewXmpDoc();
            }

            // Doppelte tiff:Orientation oder tiff:Orientation als Kindelement machen
            // das Ergebnis mehrdeutig — jedes Vorkommen in anderen Deskriptoren entfernen.
            foreach (XElement d in doc.Descendants(NsRdf + "Description"))
            {
                if (d != desc)
                {
                    d.Attribute(NsTiff + "Orientation")?.Remove();
                    d.Element(NsTiff + "Orientation")?.Remove();
                }
            }

            // A child-element form on the chosen descriptor is removed, and the value is rewritten
            // below as an attribute.
            desc.Element(NsTiff + "Orientation")?.Remove();
            if (desc.Attribute(XNamespace.Xmlns + "tiff") is null)
            {
                // Declaring xmlns:tiff on the descriptor makes the attribute serialize with the
                // tiff prefix.
                desc.Add(new XAttribute(XNamespace.Xmlns + "tiff", NsTiff.NamespaceName));
            }

            desc.SetAttributeValue(NsTiff + "Orientation", orientation);

            // Atomarer Write — ein Prozess-Kill mitten im
            // WriteAllText hinterlässt so keinen 0-Byte-/Teil-Sidecar.
            File.WriteAllText(tmp, doc.Declaration is null
                ? doc.ToString()
                : doc.Declaration + Environment.NewLine + doc);
            // The existing sidecar changes only through this swap, so an earlier failure leaves it
            // as it was.
            SwapWithRetry(tmp, sidecar);

            var stamp = new FileInfo(sidecar);
            // The cache gets the stamp of the swapped-in file, so the next Read hits the cache
            // without parsing.
            _readCache[sidecar] = (stamp.LastWriteTimeUtc, stamp.Length, orientation);
            return true;
        }
        catch (Exception ex)
        {
            // Only the temp file is removed on failure; errors during that cleanup are ignored.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch { /* Best effort */ }
            error = ex.Message;
            return false;
        }

        }
    }

    // Ein von Antivirus/Indexer kurz blockierter Sidecar darf nicht zu einer
    // fehlgeschlagenen Rotation führen (2 Wiederholungen à 60 ms).
    private static void SwapWithRetry(string tmp, string target)
    {
        // Attempts 0 and 1 sleep 60 ms after an IOException and try again. A third IOException, or
        // any other exception, goes up to TryWrite's catch. File.Replace is used when the target
        // exists, File.Move when it does not.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Replace(tmp, target, null);
                }
                else
                {
                    File.Move(tmp, target);
                }

                return;
            }
            catch (IOException) when (attempt < 2)
            {
                Thread.Sleep(60);
            }
        }
    }

    /// <summary>
    /// Returns the first descriptor that holds an orientation, or else the first descriptor at all.
    /// It returns null only when the document has none.
    /// </summary>
    private static XElement? FindOrientationDescription(XDocument doc)
    {
        XElement? firstDesc = null;
        foreach (XElement d in doc.Descendants(NsRdf + "Description"))
        {
            firstDesc ??= d;
            if (d.Attribute(NsTiff + "Orientation") is not null || d.Element(NsTiff + "Orientation") is not null)
            {
                return d;
            }
        }

        // Kein Deskriptor mit Orientation: den ersten verwenden; gibt es keinen,
        // erzeugt der Aufrufer ein neues Dokument.
        return firstDesc;
    }

    /// <summary>
    /// Builds an xpacket-wrapped x:xmpmeta / rdf:RDF / rdf:Description skeleton with an empty
    /// rdf:about. It has no XML declaration, so TryWrite writes it with plain ToString.
    /// </summary>
    private static (XDocument doc, XElement desc) NewXmpDoc()
    {
        var desc = new XElement(NsRdf + "Description",
            new XAttribute(XNamespace.Xmlns + "rdf", NsRdf.NamespaceName),
            new XAttribute(NsRdf + "about", string.Empty));
        var doc = new XDocument(
            new XProcessingInstruction("xpacket", "begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\""),
            new XElement(NsX + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", NsX.NamespaceName),
                new XElement(NsRdf + "RDF",
                    new XAttribute(XNamespace.Xmlns + "rdf", NsRdf.NamespaceName),
                    desc)),
            new XProcessingInstruction("xpacket", "end=\"w\""));
        return (doc, desc);
    }
}

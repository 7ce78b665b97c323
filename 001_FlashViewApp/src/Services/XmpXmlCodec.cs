/*
 * Converts between XMP sidecar XML and ReviewMetadata without touching files. ParseXml scans every
 * rdf:Description and merges rating, color label and pick or reject flags from both XMP-standard
 * and older FlashView fields. BuildXml edits only the first rdf:Description of an existing packet,
 * or of a new packet from NewXmpDoc. It removes each managed field in attribute and element form
 * and writes it back as an attribute, keeping other content. It returns null when every
 * description is left without data, and throws InvalidDataException rather than writing over XML
 * it cannot parse.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using FlashView.Core.Domain;

namespace FlashView.App.Services;

// Reiner XML-Codec fuer den XMP-Sidecar-Inhalt (vom File-IO abgekoppelt,
// damit er isoliert testbar ist).
//
// Readable: Rating/Label/pick plus die alten FlashView-Pick-Felder.
// Writable: Rating/Label/LabelColor/pick/good; Fremdfelder bleiben erhalten.

internal static class XmpXmlCodec
{
    // Namespaces (XML/XMP-Standard — so wird im Artefakt geschrieben).
    internal static readonly XNamespace NsRdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    internal static readonly XNamespace NsXmp = "http://ns.adobe.com/xap/1.0/";
    internal static readonly XNamespace NsPhotoshop = "http://ns.adobe.com/photoshop/1.0/";
    /// <summary>
    /// ParseXml still honors the IsPicked and IsRejected fields of this namespace, while BuildXml
    /// removes them and writes xmpDM:pick instead.
    /// </summary>
    internal static readonly XNamespace NsFv = "http://flashview.net/xmp/1.0/";
    internal static readonly XNamespace NsXmpDm = "http://ns.adobe.com/xmp/1.0/DynamicMedia/";
    internal static readonly XNamespace NsX = XNamespace.Get("adobe:ns:meta/");

    // x:xmptk einer NEUEN Datei: Version aus dem Entry-Assembly.
    internal static readonly string XmpToolkitId =
        "FlashView " + UpdateChecker.Display(typeof(XmpXmlCodec).Assembly.GetName().Version);

    // Labelnamen (englisch/deutsch) -> XMP-Standard.
    private static readonly Dictionary<string, string> LabelAliases =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "Red", ["rot"] = "Red",
            ["yellow"] = "Yellow", ["gelb"] = "Yellow",
            ["green"] = "Green", ["grün"] = "Green",
            ["blue"] = "Blue", ["blau"] = "Blue",
            ["purple"] = "Purple", ["lila"] = "Purple",
        };

    // ---------- Reader-Seite ----------

    /// <summary>Loest verschiedene Rating-/Label-/Pick-Schreibweisen in
    /// ReviewMetadata auf. Rating in xmp:-ATTRIBUT- ODER -ELEMENT-Form; aus
    /// ALLEN rdf:Description-Elementen wird die erste lesbare Rating/Label
    /// genommen; Pick ist OR-verknuepft.</summary>
    public static ReviewMetadata? ParseXml(string xml)
    {
        var doc = XDocument.Parse(xml);
        List<XElement>? descs;
        try
        {
            // Descendants finds rdf:Description at any depth, so several descriptions or rdf:RDF
            // blocks are all scanned; with none the result is null.
            descs = doc.Descendants(NsRdf + "Description").ToList();
            if (descs.Count == 0)
                return null;
            int? rating = null;
            string? label = null;
            bool pickTrue = false, pickFalse = false;
            foreach (var d in descs)
            {
                // ??= keeps the first usable rating in document order, e.g. Rating="0" in the
                // first description and "3" in the second yields 3.
                rating ??= ReadPositiveInt(d, NsXmp + "Rating");
                // Within one description xmp:Label wins over photoshop:LabelColor even when its
                // value is unknown: Label="Orange" with LabelColor="red" normalizes to null there,
                // and only a later description can still supply a label.
                label ??= NormalizeLabel(
                    ReadStr(d, NsXmp + "Label") ?? ReadStr(d, NsPhotoshop + "LabelColor"));
                string? pickXmpDm = ReadStr(d, NsXmpDm + "pick");
                // Pick flags are collected across all descriptions and both schemes, so pick="1"
                // in one and IsRejected="True" in another set both IsPicked and IsRejected.
                if (pickXmpDm == "1") pickTrue = true;
                else if (pickXmpDm == "-1") pickFalse = true;
                // The comparison is exact, so "true" in lower case is ignored.
                if (ReadStr(d, NsFv + "IsPicked") == "True") pickTrue = true;
                if (ReadStr(d, NsFv + "IsRejected") == "True") pickFalse = true;
            }
            // A packet whose descriptions hold none of these fields reads as null, the same as
            // having no XMP at all.
            if (rating == null && label == null && !pickTrue && !pickFalse)
                return null;
            return new ReviewMetadata
            {
                Rating = rating,
                ColorLabel = label,
                IsPicked = pickTrue ? true : null,
                IsRejected = pickFalse ? true : null,
            };
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static int? ReadPositiveInt(XElement desc, XName name)
    {
        // Attribut-Form bevorzugt, Element-Form als Fallback.
        string? raw = desc.Attribute(name)?.Value ?? desc.Element(name)?.Value;
        // Non-numeric, zero and negative values read as absent; values above 5 are clamped, e.g.
        // "7" becomes 5.
        return raw is null || !int.TryParse(raw, out int v) || v <= 0
            ? null : int.Clamp(v, 1, 5);
    }

    // Liest Attribut ODER Kind-Element-Wert; null wenn nichts da.
    private static string? ReadStr(XElement desc, XName name)
    {
        return desc.Attribute(name)?.Value ?? desc.Element(name)?.Value;
    }

    private static string? NormalizeLabel(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Matching is case-insensitive on the trimmed text, so " GELB " becomes Yellow, and
        // localized names written by ToWritableLabel read back as standard names.
        return LabelAliases.TryGetValue(raw.Trim(), out string? norm) ? norm : null;
    }

    // ---------- Writer-Seite ----------

    /// <summary>Baut den vollstaendigen XMP-XML-Content aus einem bestehenden
    /// content + ReviewMetadata. null, wenn danach keine rdf:Description mehr
    /// Inhalt traegt.</summary>
    public static string? BuildXml(string? existingXml, ReviewMetadata review, ColorLabelFormat format)
    {
        // Only this first description is edited; fields in other descriptions stay as they are,
        // though IsDocEmpty still checks them.
        var (doc, desc) = LoadOrNew(existingXml);

        // Rating-/Label-Felder am Ziel entfernen.
        RemoveField(desc, NsXmp + "Rating");
        // All three label-related fields are cleared first, so a null ColorLabel or a rating of
        // zero or less removes them, and values held in element form are replaced by attributes.
        RemoveField(desc, NsXmp + "Label");
        RemoveField(desc, NsPhotoshop + "LabelColor");

        // The xmp prefix is declared only when something in that namespace will be written.
        if (review.Rating is > 0 || !string.IsNullOrEmpty(review.ColorLabel))
            EnsureXmlns(desc, "xmp", NsXmp);

        if (review.Rating is > 0)
            desc.Add(new XAttribute(NsXmp + "Rating", review.Rating.Value));
        if (!string.IsNullOrEmpty(review.ColorLabel))
        {
            desc.Add(new XAttribute(NsXmp + "Label", ToWritableLabel(review.ColorLabel, format)));
            EnsureXmlns(desc, "photoshop", NsPhotoshop);
            // xmp:Label follows the chosen format, while LabelColor always gets the lower-cased
            // value as given, e.g. Green with LightroomLocalized gives Label="Grün" and
            // LabelColor="green".
            desc.Add(new XAttribute(NsPhotoshop + "LabelColor", review.ColorLabel.ToLowerInvariant()));
        }

        RemoveField(desc, NsXmpDm + "pick");
        RemoveField(desc, NsXmpDm + "good");
        RemoveField(desc, NsFv + "IsPicked");
        RemoveField(desc, NsFv + "IsRejected");
        // The flashView prefix declaration is dropped together with its fields; it is removed by
        // prefix, whatever namespace it names.
        desc.Attribute(XNamespace.Xmlns + "flashView")?.Remove();

        if (review.IsPicked is true || review.IsRejected is true)
        {
            EnsureXmlns(desc, "xmpDM", NsXmpDm);
            // IsPicked wins when both flags are set, giving pick="1" and good="true"; a reject
            // alone gives pick="-1" and good="false".
            string pick = review.IsPicked is true ? "1" : "-1";
            string good = review.IsPicked is true ? "true" : "false";
            desc.Add(new XAttribute(NsXmpDm + "pick", pick));
            desc.Add(new XAttribute(NsXmpDm + "good", good));
        }

        // Emptiness covers every description in the document, not only the edited one, so content
        // in another description keeps the result non-null.
        if (IsDocEmpty(doc))
            return null;

        var sb = new StringBuilder();
        // No XML declaration is emitted; the xpacket processing instructions, when present, are
        // written as they stand.
        var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
        using (var swText = new StringWriter(sb))
        using (var xw = XmlWriter.Create(swText, settings))
        {
            doc.Save(xw);
        }

        return sb.ToString();
    }

    /// <summary>Label-Text fuer xmp:Label im gewuenschten Format (deutsche
    /// Namen oder XMP-Standard).</summary>
    public static string ToWritableLabel(string colorLabel, ColorLabelFormat format)
    {
        // Any other format writes the value unchanged.
        if (format != ColorLabelFormat.LightroomLocalized)
            return colorLabel;
        // Values other than the five standard names pass through as given.
        return colorLabel switch
        {
            "Red" => "Rot",
            "Yellow" => "Gelb",
            "Green" => "Grün",
            "Blue" => "Blau",
            "Purple" => "Lila",
            _ => colorLabel,
        };
    }

    private static (XDocument Doc, XElement Desc) LoadOrNew(string? existingXml)
    {
        if (existingXml != null)
        {
            XDocument xd;
            try
            {
                xd = XDocument.Parse(existingXml);
            }
            catch (System.Exception ex)
            {
                // Throwing instead of starting a new packet keeps unreadable existing content from
                // being replaced.
                throw new System.IO.InvalidDataException(
                    "XMP nicht parsebar — Write verweigert, um Fremddaten nicht zu ueberschreiben", ex);
            }

            var d = xd.Descendants(NsRdf + "Description").FirstOrDefault();
            // An existing document without rdf:Description is replaced by a new packet, so nothing
            // else it held is written back.
            if (d != null)
                return (xd, d);
            // kein Description (leerer Wrapper) -> weiter zu "neu"
        }

        return NewXmpDoc();
    }

    private static (XDocument Doc, XElement Desc) NewXmpDoc()
    {
        // rdf:about is empty, and the rdf prefix is declared on both rdf:RDF and the description.
        var desc = new XElement(
            NsRdf + "Description",
            new XAttribute(XNamespace.Xmlns + "rdf", NsRdf.NamespaceName),
            new XAttribute(NsRdf + "about", ""));
        // The xpacket wrapper and the x:xmptk toolkit id are written only here, so they appear
        // only in new documents.
        var xdNew = new XDocument(
            new XProcessingInstruction("xpacket", "begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\""),
            new XElement(
                NsX + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", NsX.NamespaceName),
                new XAttribute(NsX + "xmptk", XmpToolkitId),
                new XElement(NsRdf + "RDF", new XAttribute(XNamespace.Xmlns + "rdf", NsRdf.NamespaceName), desc)),
            new XProcessingInstruction("xpacket", "end=\"w\""));

        return (xdNew, desc);
    }

    // Entfernt ein Feld in Attribut- UND Element-Form.
    private static void RemoveField(XElement desc, XName name)
    {
        // Both forms are removed because ParseXml accepts either; only the first matching child
        // element is removed.
        desc.Attribute(name)?.Remove();
        desc.Element(name)?.Remove();
    }

    private static void EnsureXmlns(XElement elem, string prefix, XNamespace ns)
    {
        // Only this element's own declarations are checked, so a declaration on an ancestor still
        // leads to a local one.
        if (elem.Attribute(XNamespace.Xmlns + prefix) == null)
            elem.Add(new XAttribute(XNamespace.Xmlns + prefix, ns.NamespaceName));
    }

    /// <summary>
    /// A description counts as empty with no child elements and no attributes in any namespace
    /// other than xmlns, apart from rdf:about; unqualified attributes do not count, so one holding
    /// only rdf:about and xmlns declarations is empty.
    /// </summary>
    private static bool IsDocEmpty(XDocument doc)
        => doc.Descendants(NsRdf + "Description").All(IsDescEmpty);

    // Leer = keine Kind-Elemente und keine namespaced Attribute ausser
    // xmlns-Deklarationen und rdf:about.
    private static bool IsDescEmpty(XElement desc)
        => !desc.Attributes().Any(a =>
               a.Name.Namespace != XNamespace.None
               && a.Name.Namespace != XNamespace.Xmlns
               && a.Name != NsRdf + "about")
           && !desc.HasElements;
}

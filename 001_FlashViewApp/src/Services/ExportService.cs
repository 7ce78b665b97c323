/*
 * Exports a list of image files as JPEGs into one folder, one at a time in list order. ExportAsync
 * picks a base name for each item, reserves a free .jpg name with ResolveConflict, and hands
 * decoding, optional scaling and encoding to WriteJpegAsync. The set of names already used is
 * shared across the loop, so files in the same run never overwrite each other. A failing item is
 * counted and its message collected, and the loop goes on; cancellation stops the whole run.
 */
using System.IO;
using FlashView.Core.Abstractions;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Services;

/// <summary>JPEG-Export-Optionen (Ziel, Benennung, Skalierung, Qualität).</summary>
public sealed record ExportOptions(string TargetDir, ExportNaming Naming = ExportNaming.Original,
    string Prefix = "", int? ResizeLongEdge = null, int JpegQuality = 92);

/// <summary>
/// Renamed counts only successful exports that needed a numeric suffix; Errors holds one "file:
/// message" entry per failed item.
/// </summary>
public sealed record ExportSummary(int Exported, int Renamed, int Failed, IReadOnlyList<string> Errors);

/// <summary>
/// Dekodiert die Quellen und schreibt sie als JPEG ins Zielverzeichnis — sequentiell
/// (eine WPF-Dekodierung gleichzeitig).
/// </summary>
public sealed class ExportService
{
    private readonly IImageDecoder _decoder;

    public ExportService(IImageDecoder decoder) => _decoder = decoder;

    /// <summary>
    /// Exportiert; bei gleichem Namen (bereits in diesem Lauf vergeben oder im
    /// Zielverzeichnis vorhanden) wird mit "_2", "_3", … umbenannt.
    /// </summary>
    public async Task<ExportSummary> ExportAsync(
        IReadOnlyList<string> sourcePaths, ExportOptions opts,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default,
        IReadOnlyList<string>? nameSources = null)
    {
        Directory.CreateDirectory(opts.TargetDir);
        int exported = 0, renamed = 0, failed = 0;
        List<string> errors = [];
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Invalid characters are dropped from the prefix once, so every counter name stays usable
        // as a file name.
        string prefix = SanitizeFileName(opts.Prefix);

        for (int i = 0; i < sourcePaths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            string src = sourcePaths[i];
            try
            {
                // A name source only replaces the source path when its index exists; a shorter
                // list falls back to the source file's own name.
                string nameSource = nameSources is not null && i < nameSources.Count ? nameSources[i] : src;
                // The counter uses exported + 1, so failed items use no number: if item 2 fails,
                // item 3 is written as prefix002.
                string baseName = opts.Naming == ExportNaming.PrefixCounter
                    ? prefix + (exported + 1).ToString("000")
                    : Path.GetFileNameWithoutExtension(nameSource);

                string fileName = ResolveConflict(opts.TargetDir, baseName, ".jpg", usedNames, out bool wasRenamed);
                string dest = Path.Combine(opts.TargetDir, fileName);

                await WriteJpegAsync(src, dest, opts.ResizeLongEdge, opts.JpegQuality, ct);
                // The name is reserved only after the write succeeds, so a failed item's name
                // stays free for later items.
                usedNames.Add(fileName);
                exported++;
                if (wasRenamed) renamed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                failed++;
                errors.Add(Path.GetFileName(src) + ": " + ex.Message);
            }
            // Progress is reported for failed items too, so Done always reaches Total.
            progress?.Report((i + 1, sourcePaths.Count));
        }
        return new ExportSummary(exported, renamed, failed, errors);
    }

    /// <summary>macht "&lt;base&gt;.&lt;ext&gt;" frei ("&lt;base&gt;_2.&lt;ext&gt;", …). Bereits vergebene Namen zählen als belegt.</summary>
    private static string ResolveConflict(string dir, string baseName, string ext,
        HashSet<string> used, out bool wasRenamed)
    {
        string name = baseName + ext;
        if (IsFree(dir, name, used)) { wasRenamed = false; return name; }
        // The loop only ends when a name is free. If foto.jpg exists and foto_2.jpg is used in
        // this run, it returns foto_3.jpg.
        for (int n = 2; ; n++)
        {
            name = $"{baseName}_{n}{ext}";
            if (IsFree(dir, name, used)) { wasRenamed = true; return name; }
        }
    }

    /// <summary>
    /// Both the in-run set and the disk are checked. The set ignores case, so Foto.jpg and foto.jpg
    /// count as the same name.
    /// </summary>
    private static bool IsFree(string dir, string name, HashSet<string> used) =>
        !used.Contains(name) && !File.Exists(Path.Combine(dir, name));

    private async Task WriteJpegAsync(string src, string dest, int? longEdge, int quality,
        CancellationToken ct)
    {
        var decoded = await _decoder.DecodeAsync(src, null, ct).ConfigureAwait(false);
        // The decoder's native result must be a WPF BitmapSource; any other type throws here and
        // is recorded as a failure for this item.
        var bitmap = (System.Windows.Media.Imaging.BitmapSource)decoded.NativeSource;
        // A null or non-positive long edge keeps the original size.
        if (longEdge is > 0)
            bitmap = BitmapHelper.ScaleToLongEdge(bitmap, longEdge.Value);
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder
        { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        AtomicFile.Write(dest, encoder.Save);
    }

    public static string SanitizeFileName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            if (Array.IndexOf(invalid, c) < 0) sb.Append(c);
        return sb.ToString();
    }
}

/// <summary>Ein in FlashView gelisteter externer Editor.</summary>
/// <param name="ExePath">Vollständiger Pfad der Editor-EXE.</param>
/// <param name="DisplayName">Anzeigename im Kontextmenü.</param>
/// <param name="SupportsPsd">Editor öffnet .psd nativ.</param>
/// <param name="LaunchArgs">Startargumente.</param>
public sealed record ExternalEditor(string ExePath, string DisplayName, bool SupportsPsd,
    IReadOnlyList<string>? LaunchArgs = null);

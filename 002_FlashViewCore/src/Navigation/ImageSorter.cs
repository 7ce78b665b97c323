using FlashView.Core.Domain;

namespace FlashView.Core.Navigation;

/// <summary>
/// Applies a <see cref="SortMode"/> to a set of <see cref="ImageEntry"/>. The source list is
/// never mutated here.
///
/// Date ordering uses the file's modification time (UTC). Rating and Color read from the review
/// metadata lookup (absent = 0 / unlabeled). Every order tie-breaks on file name so the
/// order is deterministic across equal keys.
///
/// When grouping is on (the overload taking a root path with group = true), the list is split
/// into shoots and ordered by shoot first, then by the mode applied inside each shoot. The
/// global axes (size / rating / color) are never grouped; they sort across all shoots.
/// </summary>
public static class ImageSorter
{
    public static IEnumerable<ImageEntry> Sort(
        IEnumerable<ImageEntry> source,
        SortMode mode,
        Func<ImageEntry, ReviewMetadata?>? reviewLookup = null,
        Func<ImageEntry, DateTime?>? exifDateLookup = null)
        => SortFlat(source, mode, reviewLookup, exifDateLookup);

    /// <summary>
    /// Grouped ordering falls back to the flat sort when the mode is a global axis, grouping is
    /// off, the root is null or empty, or the depth is zero or negative.
    /// </summary>
    public static IEnumerable<ImageEntry> Sort(
        IEnumerable<ImageEntry> source,
        SortMode mode,
        string? rootPath,
        bool groupByShoot,
        int shootDepth,
        Func<ImageEntry, ReviewMetadata?>? reviewLookup = null,
        Func<ImageEntry, DateTime?>? exifDateLookup = null)
    {
        if (IsGlobalAxis(mode) || !groupByShoot || string.IsNullOrEmpty(rootPath) || shootDepth <= 0)
            return SortFlat(source, mode, reviewLookup, exifDateLookup);

        // Each entry's shoot key is computed once here, so the group ordering and the per-group
        // sorts never recompute it.
        var keyed = (source as IList<ImageEntry> ?? source.ToList()).Select(e => (e, key: ShootKey(e, rootPath!, shootDepth))).ToList();
        // Grouping ignores case, so folders differing only in letter case form one shoot.
        var groups = keyed.GroupBy(x => x.key, StringComparer.OrdinalIgnoreCase).ToList();

        // Modes with no case here leave the groups in first-seen order; descending date modes rank
        // each shoot by its newest image, ascending ones by its oldest.
        IEnumerable<IGrouping<string, (ImageEntry e, string key)>> ordered = mode switch
        {
            SortMode.NameAsc    => groups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase),
            SortMode.NameDesc   => groups.OrderByDescending(g => g.Key, StringComparer.OrdinalIgnoreCase),
            SortMode.DateAsc    => groups.OrderBy(g => g.Min(x => x.e.ModifiedUtc)).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase),
            SortMode.DateDesc   => groups.OrderByDescending(g => g.Max(x => x.e.ModifiedUtc)).ThenByDescending(g => g.Key, StringComparer.OrdinalIgnoreCase),
            SortMode.DateTakenAsc  => groups.OrderBy(g => g.Min(x => ExifDateOf(exifDateLookup, x.e))).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase),
            SortMode.DateTakenDesc => groups.OrderByDescending(g => g.Max(x => ExifDateOf(exifDateLookup, x.e))).ThenByDescending(g => g.Key, StringComparer.OrdinalIgnoreCase),
            _ => groups,
        };

        // Inside each shoot the same mode is applied again, so a shoot's images keep the same
        // direction as the shoots themselves.
        return ordered.SelectMany(g => SortFlat(g.Select(x => x.e), mode, reviewLookup, exifDateLookup));
    }

    private static bool IsGlobalAxis(SortMode mode)
        => mode is SortMode.SizeAsc or SortMode.SizeDesc
               or SortMode.RatingAsc or SortMode.RatingDesc
               or SortMode.ColorAsc or SortMode.ColorDesc;

    private static IEnumerable<ImageEntry> SortFlat(
        IEnumerable<ImageEntry> src,
        SortMode mode,
        Func<ImageEntry, ReviewMetadata?>? reviewLookup,
        Func<ImageEntry, DateTime?>? exifDateLookup)
    {
        return mode switch
        {
            SortMode.NameAsc => src.OrderBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.NameDesc => src.OrderByDescending(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.DateAsc => src.OrderBy(e => e.ModifiedUtc).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.DateDesc => src.OrderByDescending(e => e.ModifiedUtc).ThenByDescending(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.RatingAsc => src.OrderBy(e => RatingOf(reviewLookup, e)).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.RatingDesc => src.OrderByDescending(e => RatingOf(reviewLookup, e)).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.ColorAsc => src.OrderBy(e => ColorRankOf(reviewLookup, e)).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.ColorDesc => src.OrderByDescending(e => ColorRankOf(reviewLookup, e)).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.SizeAsc => src.OrderBy(e => e.FileSizeBytes).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.SizeDesc => src.OrderByDescending(e => e.FileSizeBytes).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.DateTakenAsc => src.OrderBy(e => ExifDateOf(exifDateLookup, e)).ThenBy(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            SortMode.DateTakenDesc => src.OrderByDescending(e => ExifDateOf(exifDateLookup, e)).ThenByDescending(e => e.FileName, StringComparer.OrdinalIgnoreCase),
            _ => src,
        };
    }

    /// <summary>
    /// Order key for Date Taken. The lookup returns the photo's EXIF capture time when known;
    /// when the file has no capture time the order falls back to the file's last-write time
    /// (local time) so the row still has a stable position.
    /// </summary>
    private static DateTime ExifDateOf(Func<ImageEntry, DateTime?>? lookup, ImageEntry e)
    {
        // Without a lookup, or when it returns null, every entry falls back to its modification
        // time.
        var raw = lookup?.Invoke(e);
        // The fallback is the local-time view of the modification time, so files without a capture
        // time sort against capture times as local clock values.
        return raw ?? e.ModifiedUtc.LocalDateTime;
    }

    private static int RatingOf(Func<ImageEntry, ReviewMetadata?>? lookup, ImageEntry e)
        => lookup?.Invoke(e)?.Rating ?? 0;

    private static int ColorRankOf(Func<ImageEntry, ReviewMetadata?>? lookup, ImageEntry e)
        => ColorRank(lookup?.Invoke(e)?.ColorLabel);

    /// <summary>Stable rank for the label colours (unlabeled 0, Red 1 … Purple 5).</summary>
    private static int ColorRank(string? label) => label switch
    {
        "Red" => 1,
        "Yellow" => 2,
        "Green" => 3,
        "Blue" => 4,
        "Purple" => 5,
        _ => 0,
    };

    /// <summary>
    /// Returns the first `depth` folder names below the root joined with '/', for example root
    /// "C:\Photos", folder "C:\Photos\2020\Trip\Raw" and depth 2 give "2020/Trip"; entries outside
    /// the root or directly in it share the empty key.
    /// </summary>
    private static string ShootKey(ImageEntry entry, string rootPath, int depth)
    {
        var folder = entry.FolderPath;
        if (string.IsNullOrEmpty(folder)) return "";

        // Trailing separators are trimmed so "C:\Photos\" and "C:\Photos" match the same folders.
        var root = rootPath.TrimEnd('\\', '/');
        // This is a plain prefix test, so a sibling such as "C:\Photos2" also matches root
        // "C:\Photos".
        if (!folder.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "";

        var rel = folder.Substring(root.Length).TrimStart('\\', '/');
        if (rel.Length == 0) return "";

        var parts = rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";

        // Folders shallower than the depth use all their parts, so depth 3 on "2020/Trip" gives
        // "2020/Trip".
        var take = Math.Min(depth, parts.Length);
        return string.Join('/', parts.Take(take));
    }
}

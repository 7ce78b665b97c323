/*
 * Copies files from a card-like source tree, or a chosen set of images, into destination folders
 * while skipping copies that are already there and giving clashing names "_2", "_3" suffixes.
 * ImportAsync enumerates the source, groups files that share a folder and base name, and plans a
 * target folder and sequence number for each group. It then copies each file through
 * CopyVerifyRename, which writes a temp file, can check it with an XxHash64 read-back and then
 * swaps it into place. CopyToFolderAsync does the same for picked images together with their .xmp,
 * recipe and render, and rewrites a recipe whose stem changes. Both use a set of names written in
 * the current run, checked together with the file system, to decide between skipping, reusing and
 * suffixing.
 */
using System.Globalization;
using System.IO.Hashing;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;

namespace FlashView.App.Services;

public sealed class CardImportService
{
    /// <summary>
    /// Compared case-insensitively with each subdirectory's leaf name; a match and everything below
    /// it is never entered by EnumerateFilesSafe.
    /// </summary>
    private static readonly string[] SkipDirs = new[] { "System Volume Information", "$RECYCLE.BIN", ".Trashes", ".Spotlight-V100", ".fseventsd" };
    /// <summary>
    /// Video extensions that IsMedia counts as media in addition to whatever SupportedFormats
    /// accepts; matched case-insensitively.
    /// </summary>
    private static readonly string[] VideoExtensions = new[] { ".mov", ".mp4", ".m4v", ".avi", ".mts", ".m2ts", ".mxf", ".crm", ".insv" };
    /// <summary>
    /// Buffer length in bytes, shared by the copy streams and by HashFile.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Returns the counts of copied, skipped and failed files, the bytes written, one error message
    /// per failed file and the folders it created. Progress is reported once per file, with total
    /// being the number of enumerated files, and skipped files also advance it. Cancellation is
    /// rethrown instead of producing a summary.
    /// </summary>
    public async Task<ImportSummary> ImportAsync(ImportOptions opts, IProgress<(int done, int total)>? progress = null,
        Action<string>? onFolderCreated = null, CancellationToken ct = default)
    {
        // Materialised once because the list is used for the count, grouping, size sum, shoot
        // start and edit stems.
        var files = EnumerateFilesSafe(opts.SourceRoot).ToList();
        var total = files.Count;
        // An empty source returns before any folder is created.
        if (total == 0)
            return new ImportSummary(0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>());

        // Groups holding a supported image come first, so they claim a shared target name in the
        // used set before video or sidecar groups with the same base name from other source
        // folders.
        var groups = OrderImagesFirst(GroupCompanions(files));
        // Only logs a warning. The sum includes files that will later be skipped as duplicates.
        PrecheckFreeSpace(files.Sum(f => f.Size), opts.DestinationRoot);

        var copied = 0; var skipped = 0; var failed = 0; long bytes = 0; var done = 0;
        var errors = new List<string>();

        // The shoot folder is created and reported up front, even if SplitByDay later sends every
        // media group to day folders.
        var stamp = ShootStart(files);
        var naturalRoot = Path.Combine(opts.DestinationRoot,
            RouteSubfolder(FolderDate(stamp, opts.DayStartHour), opts.NestYear, opts.NestDate, opts.ShootName));
        Directory.CreateDirectory(naturalRoot);
        var createdFolders = new List<string> { naturalRoot };
        onFolderCreated?.Invoke(naturalRoot);

        // Names written to each target directory in this run, keyed case-insensitively by
        // directory path. It is seeded with naturalRoot because that folder has already been
        // created and reported.
        var usedByDir = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            [naturalRoot] = new(StringComparer.OrdinalIgnoreCase)
        };

        // Zielordner je Gruppe (Medien bei SplitByDay in den Tagesordner, Begleitdateien im Shoot-Ordner)
        // + 1-basierter Index je Zielordner.
        var (groupDir, groupSeq) = PlanTargets(groups, opts, naturalRoot);
        // Edit stems are only needed to exempt files from renaming, so without RenameFiles an
        // empty set is used.
        var livingEdit = opts.RenameFiles ? LivingEditStems(files) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var gi = 0; gi < groups.Count; gi++)
        {
            ct.ThrowIfCancellationRequested();
            var g = groups[gi];
            var dir = groupDir[gi];
            // The first group that targets a new day folder creates it, records it and reports it
            // exactly once.
            if (!usedByDir.ContainsKey(dir))
            {
                Directory.CreateDirectory(dir);
                createdFolders.Add(dir);
                usedByDir[dir] = new(StringComparer.OrdinalIgnoreCase);
                onFolderCreated?.Invoke(dir);
            }
            var used = usedByDir[dir];
            // The group's capture time feeds the rename pattern together with the per-folder index
            // from PlanTargets.
            var cDate = GroupDate(g);
            // Umbenennung greift nur für Medien ohne eigenes .fvedit im Lauf.
            var srcBase = opts.RenameFiles && IsMediaGroup(g) && !livingEdit.Contains(g.BaseName)
                ? SanitizeFolderName(NameTemplate.ExpandFileOrOriginal(opts.RenamePattern, cDate, g.BaseName, groupSeq[gi]))
                : g.BaseName;
            // Falls back to the source name when expanding and sanitising the pattern left
            // nothing.
            if (srcBase.Length == 0) srcBase = g.BaseName;
            // These are the lowercased extensions from enumeration, and ResolveGroupBaseName
            // passes each one through Path.GetExtension again.
            var exts = g.Files.Select(f => f.Extension).ToList();
            // Idempotenz: gleich große Datei am Ziel → Basisname behalten und überspringen;
            // sonst erhält die ganze Gruppe einen kollisionsfreien Basisnamen.
            var collision = g.Files.Any(f => IsNaturalCollision(dir, srcBase, f, used));
            // An earlier suffixed copy of the same group is reused and checked like the natural name.
            var copiedBase = collision ? FindCopiedGroupBaseName(dir, srcBase, g.Files, used) : null;
            if (copiedBase is not null) collision = false;
            // Example: the source has IMG_1.jpg and the target has an IMG_1.jpg of different size,
            // so there is a collision. If IMG_1_2.jpg exists with equal size, IMG_1_2 is reused
            // and checked for skipping. Otherwise both helpers stop at the first free suffix, so
            // ResolveGroupBaseName returns IMG_1_2 when it is free.
            var baseName = copiedBase ?? (collision ? ResolveGroupBaseName(dir, srcBase, exts, used) : srcBase);

            foreach (var f in g.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Path.GetExtension keeps the source's letter case, whereas f.Extension was
                // lowercased.
                var finalName = baseName + Path.GetExtension(f.Path);
                var finalPath = Path.Combine(dir, finalName);
                // Incremented before the skip or copy, so every processed file advances progress
                // whatever its outcome.
                done++;
                // Only the natural name or an earlier suffixed copy is checked for an existing
                // copy. After a collision the base name was chosen to be unused, so nothing there
                // can be a duplicate. Equal size alone counts as a duplicate.
                if (!collision && IsDuplicate(finalPath, f.Size))
                {
                    skipped++;
                    progress?.Report((done, total));
                    continue;
                }
                try
                {
                    // b is the number of bytes written to the target.
                    var b = await CopyVerifyRename(f.Path, finalPath, opts.Verify, ct);
                    bytes += b;
                    // The name is recorded only after a successful copy, so a failed file leaves
                    // its name unclaimed for later groups.
                    used.Add(finalName);
                    copied++;
                }
                catch (OperationCanceledException)
                {
                    throw;   // Abbruch durch den Nutzer ist kein Dateifehler.
                }
                catch (Exception ex)
                {
                    // A failure is recorded per file and the loop carries on with the group's next
                    // file.
                    failed++;
                    errors.Add($"{Path.GetFileName(f.Path)}: {ex.Message}");
                }
                progress?.Report((done, total));
            }
        }
        // createdFolders starts with naturalRoot, followed by day folders in the order they were
        // first used.
        return new ImportSummary(copied, skipped, failed, bytes, errors, createdFolders);
    }

    /// <summary>Plant je Gruppe den Zielordner (Medien ggf. Tagesordner, Begleitdateien = Shoot-Ordner) und den
    /// 1-basierten Index: je Zielordner fortlaufend über die Medien-Gruppen, sortiert nach Aufnahmezeit und
    /// Basisname.</summary>
    private static (string[] Dirs, int[] Seq) PlanTargets(IReadOnlyList<CompanionGroup> groups, ImportOptions opts, string shootDir)
    {
        // Non-media groups, and every group when SplitByDay is off, go to the shoot folder. Media
        // groups go to a day folder derived from their own capture time.
        var dirs = new string[groups.Count];
        var seq = new int[groups.Count];
        for (var i = 0; i < groups.Count; i++)
            dirs[i] = opts.SplitByDay && IsMediaGroup(groups[i])
                ? Path.Combine(opts.DestinationRoot, RouteSubfolder(FolderDate(GroupDate(groups[i]), opts.DayStartHour), opts.NestYear, opts.NestDate, opts.ShootName))
                : shootDir;
        // Numbers the media groups of each target directory 1..n by capture time, then base name.
        // Example: groups "b" at 09:00 and "a" at 08:00 in one day folder get a=1 and b=2.
        // Non-media groups keep 0.
        foreach (var byBase in Enumerable.Range(0, groups.Count).Where(i => IsMediaGroup(groups[i])).GroupBy(i => dirs[i], StringComparer.OrdinalIgnoreCase))
        {
            var n = 1;
            foreach (var i in byBase.OrderBy(i => GroupDate(groups[i])).ThenBy(i => groups[i].BaseName, StringComparer.OrdinalIgnoreCase))
                seq[i] = n++;
        }
        return (dirs, seq);
    }

    /// <summary>
    /// Copies explicitly chosen images into one folder. Paths that do not exist at the start are
    /// dropped, each image becomes a copy unit, and progress counts every file of every unit. The
    /// created folder is not reported in the summary.
    /// </summary>
    public async Task<ImportSummary> CopyToFolderAsync(CopyToFolderOptions opts, IProgress<(int done, int total)>? progress = null, CancellationToken ct = default)
    {
        var units = opts.ImagePaths.Where(File.Exists).Select(BuildCopyUnit).ToList();
        var total = units.Sum(u => u.Files.Count);
        if (total == 0)
            return new ImportSummary(0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>());
        Directory.CreateDirectory(opts.TargetDir);
        PrecheckFreeSpace(units.Sum(u => u.TotalBytes), opts.TargetDir);

        var copied = 0; var skipped = 0; var failed = 0; long bytes = 0; var done = 0;
        var errors = new List<string>();
        // One set serves all units because everything lands in the same TargetDir.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var unit in units)
        {
            ct.ThrowIfCancellationRequested();
            var orig = unit.Stem + unit.ImageExt;
            // The image counts as already present only if the file under the original name has
            // equal size and hash and was not written earlier in this run.
            var imageDuplicate = !used.Contains(orig) && IsSameFile(unit.ImagePath, Path.Combine(opts.TargetDir, orig));
            // A collision means that some target name of the unit under its original stem is taken
            // in this run or exists on disk.
            var collision = !imageDuplicate && UnitTargetNames(unit, unit.Stem).Any(n => used.Contains(n) || File.Exists(Path.Combine(opts.TargetDir, n)));
            // An earlier suffixed copy with the same image counts as already copied under that stem.
            var copiedStem = collision ? FindCopiedUnitStem(opts.TargetDir, unit, used) : null;
            // A matching suffixed copy is treated like a duplicate under that stem, so its
            // existing files are skipped.
            if (copiedStem is not null) { imageDuplicate = true; collision = false; }
            var stem = copiedStem ?? (collision ? ResolveUnitStem(opts.TargetDir, unit, used) : unit.Stem);

            foreach (var (srcPath, kind) in unit.Files)
            {
                ct.ThrowIfCancellationRequested();
                done++;
                var targetName = UnitTargetName(unit, stem, srcPath, kind);
                // In a duplicate unit only files whose target name already exists are skipped. A
                // companion that is missing at the target, such as an .xmp, is still copied under
                // the same stem.
                if (imageDuplicate && (used.Contains(targetName) || File.Exists(Path.Combine(opts.TargetDir, targetName))))
                {
                    skipped++;
                    progress?.Report((done, total));
                    continue;
                }
                try
                {
                    var (target, b) = await CopyUnitFile(srcPath, kind, unit, stem, opts.TargetDir, opts.Verify, ct);
                    // CopyUnitFile returns the name it actually wrote, and that name is recorded
                    // as taken.
                    used.Add(target);
                    bytes += b;
                    copied++;
                }
                catch (OperationCanceledException)
                {
                    throw;   // wie ImportAsync: Abbruch ist kein Dateifehler
                }
                catch (Exception ex)
                {
                    failed++;
                    errors.Add($"{Path.GetFileName(srcPath)}: {ex.Message}");
                }
                progress?.Report((done, total));
            }
        }
        return new ImportSummary(copied, skipped, failed, bytes, errors, Array.Empty<string>());
    }

    /// <summary>
    /// Plain files keep the stem plus their own extension. Recipe and Render names are derived from
    /// the image name through EditCopyNaming.
    /// </summary>
    internal enum CopyFileKind { Plain, Recipe, Render }

    /// <summary>Bild + gleichnamiges <c>.xmp</c> im selben Ordner; hat das Bild ein Rezept, kommen das Rezept und,
    /// falls vorhanden, dessen Render mit.</summary>
    internal static CopyUnit BuildCopyUnit(string imagePath)
    {
        // A path without a directory part resolves siblings against an empty directory.
        var dir = Path.GetDirectoryName(imagePath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(imagePath);
        var ext = Path.GetExtension(imagePath);
        // SafeLen yields 0 for unreadable files, so the totals undercount instead of throwing.
        var size = SafeLen(imagePath);
        var files = new List<(string Src, CopyFileKind Kind)> { (imagePath, CopyFileKind.Plain) };
        var total = size;
        var xmp = Path.Combine(dir, stem + ".xmp");
        // Only the sidecar named exactly stem plus ".xmp" is picked up.
        if (File.Exists(xmp)) { files.Add((xmp, CopyFileKind.Plain)); total += SafeLen(xmp); }
        var recipePath = EditCopyNaming.RecipePath(imagePath);
        if (File.Exists(recipePath))
        {
            // The render is included only when a recipe exists and the default render name exists
            // as a file other than the image itself. The unit's order is image, xmp, render,
            // recipe.
            var matching = Path.Combine(dir, EditCopyNaming.DefaultTargetName(imagePath));
            if (File.Exists(matching) && !string.Equals(matching, imagePath, StringComparison.OrdinalIgnoreCase))
            {
                files.Add((matching, CopyFileKind.Render)); total += SafeLen(matching);
            }
            files.Add((recipePath, CopyFileKind.Recipe)); total += SafeLen(recipePath);
        }
        // ImageSize covers only the image. TotalBytes covers the whole unit and feeds the
        // free-space check.
        return new CopyUnit(imagePath, stem, ext, size, total, files);
    }

    /// <summary>Alle Zielnamen einer Kopiereinheit bei gegebenem Stamm.</summary>
    internal static IEnumerable<string> UnitTargetNames(CopyUnit unit, string stem) =>
        unit.Files.Select(f => UnitTargetName(unit, stem, f.Src, f.Kind));

    /// <summary>
    /// Plain files take the source extension, so an image's .xmp becomes stem.xmp.
    /// </summary>
    private static string UnitTargetName(CopyUnit unit, string stem, string srcPath, CopyFileKind kind) => kind switch
    {
        CopyFileKind.Recipe => EditCopyNaming.RecipePath(stem + unit.ImageExt),
        CopyFileKind.Render => EditCopyNaming.DefaultTargetName(stem + unit.ImageExt),
        _ => stem + Path.GetExtension(srcPath),
    };

    /// <summary>Freie Namensstamm-Variante für eine Kopiereinheit: <c>Stamm</c>, sonst <c>Stamm_2</c>, <c>Stamm_3</c>,
    /// ...; frei = keiner der Zielnamen der Einheit belegt.</summary>
    internal static string ResolveUnitStem(string dir, CopyUnit unit, HashSet<string> used)
    {
        // Example: for stem "DSC1" with DSC1.jpg taken, the result is DSC1_2 if every target name
        // of the unit under DSC1_2 is free. The loop ends at the first free candidate.
        if (UnitStemFree(dir, unit, unit.Stem, used)) return unit.Stem;
        for (var n = 2; ; n++)
        {
            var cand = $"{unit.Stem}_{n}";
            if (UnitStemFree(dir, unit, cand, used)) return cand;
        }
    }

    /// <summary>
    /// Walks the same suffix sequence as ResolveUnitStem. It returns null at the first free stem,
    /// which is the one ResolveUnitStem would pick, and returns an earlier candidate whose image
    /// matches the source's content and was not written in this run.
    /// </summary>
    private static string? FindCopiedUnitStem(string dir, CopyUnit unit, HashSet<string> used)
    {
        for (var n = 2; ; n++)
        {
            var cand = $"{unit.Stem}_{n}";
            if (UnitStemFree(dir, unit, cand, used)) return null;
            var image = cand + unit.ImageExt;
            if (!used.Contains(image) && IsSameFile(unit.ImagePath, Path.Combine(dir, image))) return cand;
        }
    }

    /// <summary>
    /// A stem is free when none of the unit's target names is taken in this run or exists in the
    /// directory.
    /// </summary>
    private static bool UnitStemFree(string dir, CopyUnit unit, string stem, HashSet<string> used) =>
        UnitTargetNames(unit, stem).All(n => !used.Contains(n) && !File.Exists(Path.Combine(dir, n)));

    /// <summary>Kopiert eine Datei der Kopiereinheit unter dem kollisionsfreien Stamm. Ein Rezept wird bei
    /// geändertem Stamm auf den neuen Bild- und Render-Namen umgeschrieben.</summary>
    private static async Task<(string Target, long Bytes)> CopyUnitFile(string srcPath, CopyFileKind kind, CopyUnit unit,
        string stem, string targetDir, bool verify, CancellationToken ct)
    {
        if (kind == CopyFileKind.Recipe)
        {
            var imageName = stem + unit.ImageExt;
            var name = EditCopyNaming.RecipePath(imageName);
            var target = Path.Combine(targetDir, name);
            // The recipe is parsed only when the stem changed. A null result, including one from
            // Deserialize, means the recipe is copied byte for byte.
            var rc = stem == unit.Stem ? null : RecipeStore.Deserialize(await File.ReadAllTextAsync(srcPath, ct));
            if (rc is null)
                return (name, await CopyVerifyRename(srcPath, target, verify, ct));
            // The with-expression points the copied recipe at the renamed image and its matching
            // render name.
            var updated = rc with { Source = imageName, Target = EditCopyNaming.DefaultTargetName(imageName) };
            // A rewritten recipe goes through AtomicFile instead of the temp-and-verify copy, and
            // its byte count is read back from the target.
            AtomicFile.WriteAllText(target, RecipeStore.Serialize(updated));
            return (name, SafeLen(target));
        }
        var targetName = kind == CopyFileKind.Render
            ? EditCopyNaming.DefaultTargetName(stem + unit.ImageExt)
            : stem + Path.GetExtension(srcPath);
        // Plain files and renders are copied through the verifying copy.
        return (targetName, await CopyVerifyRename(srcPath, Path.Combine(targetDir, targetName), verify, ct));
    }

    private static long SafeLen(string path)
    {
        // Any exception, including a missing file, gives 0.
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    /// <summary>
    /// Writes to final plus ".tmp" while hashing the source bytes as they are read, flushes,
    /// optionally re-hashes the temp file and compares, then swaps it into final. A hash mismatch
    /// or an IOException on attempts 1 and 2 retries. An IOException on attempt 3 escapes, and a
    /// mismatch on attempt 3 ends in the IOException after the loop. Returns the bytes written.
    /// </summary>
    private static async Task<long> CopyVerifyRename(string src, string final, bool verify, CancellationToken ct)
    {
        var tmp = final + ".tmp";
        try
        {
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    const FileOptions copyFlags = FileOptions.SequentialScan | FileOptions.Asynchronous;
                    long written = 0;
                    // The reference hash comes from the bytes that were actually copied, so
                    // verification never reads the source a second time.
                    var srcHasher = new XxHash64();
                    using (var srcFs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, copyFlags))
                    using (var dstFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous))
                    {
                        var buf = new byte[BufferSize];
                        int n;
                        while ((n = await srcFs.ReadAsync(buf.AsMemory(0, BufferSize), ct)) > 0)
                        {
                            await dstFs.WriteAsync(buf.AsMemory(0, n), ct);
                            srcHasher.Append(buf.AsSpan(0, n));
                            written += n;
                        }
                        // The data is forced to the device before the stream closes and the temp
                        // file is hashed or renamed.
                        dstFs.Flush(flushToDisk: true);
                    }
                    if (verify && HashFile(tmp) != srcHasher.GetCurrentHashAsUInt64())
                    {
                        TryDelete(tmp);
                        continue;
                    }
                    // The final name appears only after the temp file is complete and, if
                    // requested, verified.
                    AtomicFile.SwapIntoPlace(tmp, final);
                    return written;
                }
                catch (IOException) when (attempt < 3)
                {
                    TryDelete(tmp);
                }
            }
            // Reached only when every attempt failed verification.
            throw new IOException($"Copy/Read-back-Verify nach 3 Versuchen fehlgeschlagen: {Path.GetFileName(src)}");
        }
        finally { TryDelete(tmp); }   // keine liegengebliebene *.tmp im Zielordner
    }

    /// <summary>
    /// Reads the whole file synchronously in BufferSize chunks.
    /// </summary>
    private static ulong HashFile(string path)
    {
        var h = new XxHash64();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.SequentialScan);
        var buf = new byte[BufferSize];
        int n;
        while ((n = fs.Read(buf, 0, BufferSize)) > 0) h.Append(buf.AsSpan(0, n));
        return h.GetCurrentHashAsUInt64();
    }

    /// <summary>
    /// Any error during deletion is ignored.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ } }

    /// <summary>Aufnahme-Anfang der Session: Mtime-Minimum über ihre Medien (Videos zählen mit); ohne Medium das
    /// Mtime-Minimum aller Dateien.</summary>
    internal static DateTime ShootStart(IReadOnlyList<SourceFile> files)
    {
        // Example: a .jpg at 10:05 and a .txt at 09:00 give 10:05, while a set without media gives
        // 09:00. ImportAsync calls this only with a non-empty list, because Min throws on an empty
        // one.
        var media = files.Where(f => IsMedia(f.Extension)).ToList();
        IReadOnlyList<SourceFile> pool = media.Count > 0 ? media : files;
        return pool.Min(f => f.Mtime);
    }

    internal static bool IsMedia(string extension) =>
        SupportedFormats.IsSupported(extension) || VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A group counts as media if any one of its files is media.
    /// </summary>
    internal static bool IsMediaGroup(CompanionGroup g) => g.Files.Any(f => IsMedia(f.Extension));

    /// <summary>Basisnamen, zu denen ein <c>.fvedit</c> in der Quelle gehört, samt Stamm des zugehörigen Renders;
    /// diese Medien werden beim Import nicht umbenannt.</summary>
    internal static HashSet<string> LivingEditStems(IEnumerable<SourceFile> files)
    {
        // For a file "X.fvedit" the set gains X, X without its last extension, and the stem of
        // DefaultTargetName(X). Example: "IMG.jpg.fvedit" adds "IMG.jpg" and "IMG". The set spans
        // all source folders and is matched against group base names.
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            if (!string.Equals(f.Extension, ".fvedit", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Path.GetFileNameWithoutExtension(f.Path);
            stems.Add(name);
            stems.Add(Path.GetFileNameWithoutExtension(name));
            stems.Add(Path.GetFileNameWithoutExtension(EditCopyNaming.DefaultTargetName(name)));
        }
        return stems;
    }

    /// <summary>Zeitstempel-Anker einer Gruppe: Mtime-Minimum ihrer Medien; ganz ohne Medium das Mtime-Minimum
    /// aller Dateien der Gruppe.</summary>
    internal static DateTime GroupDate(CompanionGroup g)
    {
        // Same rule as ShootStart, applied to one group. A group from GroupCompanions always has
        // at least one file.
        var media = g.Files.Where(f => IsMedia(f.Extension)).ToList();
        return (media.Count > 0 ? media : g.Files).Min(f => f.Mtime);
    }

    /// <summary>Tagesordner-Anker: Kalendertag von <paramref name="stamp"/> minus <paramref name="dayStartHour"/>
    /// Stunden (0 = Kalender-Mitternacht).</summary>
    internal static DateTime FolderDate(DateTime stamp, int dayStartHour) =>
        dayStartHour > 0 ? stamp.AddHours(-dayStartHour).Date : stamp.Date;

    /// <summary>Unterpfad aus optionalem Jahr, optionalem Datum und dem aufgelösten Shoot-Namen.</summary>
    internal static string RouteSubfolder(DateTime captureDate, bool nestYear, bool nestDate, string shootName)
    {
        // Example: with both nest flags set and name "Trip" the result is "yyyy/yyyy-MM-dd_Trip".
        // With both flags off and an empty name it is "", so files land directly in the
        // destination root.
        var name = SanitizeFolderName(NameTemplate.ExpandOrRaw(shootName, captureDate));
        // Path.Combine with an empty first part returns the second part unchanged, so a missing
        // year adds no level.
        var datePart = nestYear ? captureDate.ToString("yyyy", CultureInfo.InvariantCulture) : string.Empty;
        if (nestDate)
        {
            var day = captureDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            datePart = Path.Combine(datePart, name.Length == 0 ? day : day + "_" + name);
        }
        else if (name.Length > 0)
            datePart = Path.Combine(datePart, name);
        return datePart;
    }

    /// <summary>Ordnername: ungültige Zeichen bereinigt, Blanks an den Rändern und schließende Punkte entfernt;
    /// besteht er danach nur aus Punkten (oder ist leer) → kein Unterordner.</summary>
    internal static string SanitizeFolderName(string raw)
    {
        // Null becomes empty. Example: " ...  " trims to "..." and then to "", so no subfolder is
        // made. ImportAsync also uses this for renamed file base names.
        var name = ExportService.SanitizeFileName(raw ?? string.Empty).Trim().TrimEnd('.', ' ');
        return name.All(c => c == '.') ? string.Empty : name;
    }

    /// <summary>Fasst Dateien mit gleichem Ordner und Basisnamen zu einer Gruppe zusammen.</summary>
    internal static IReadOnlyList<CompanionGroup> GroupCompanions(IEnumerable<SourceFile> files) =>
        files.GroupBy(f => (Path.GetDirectoryName(f.Path) ?? string.Empty, Path.GetFileNameWithoutExtension(f.Path)), TupleComparer)
             .Select(grp => new CompanionGroup(grp.Key.Item1, grp.Key.Item2, grp.ToList()))
             .ToList();

    /// <summary>
    /// Descending on a boolean puts groups with a supported image before those without, then orders
    /// by earliest mtime and base name.
    /// </summary>
    internal static IReadOnlyList<CompanionGroup> OrderImagesFirst(IEnumerable<CompanionGroup> groups) =>
        groups.OrderByDescending(g => g.Files.Any(f => SupportedFormats.IsSupported(f.Extension)))
              .ThenBy(g => g.Files.Min(f => f.Mtime))
              .ThenBy(g => g.BaseName, StringComparer.OrdinalIgnoreCase)
              .ToList();

    /// <summary>Scan für den Nachfrage-Dialog: (Aufnahme-Anfang — ältestes Medium, sonst älteste Datei —,
    /// Dateianzahl, eindeutige Medien-Aufnahmestunden).</summary>
    public static (DateTime? Start, int Count, IReadOnlyList<DateTime> MediaHours) ScanSource(string sourceRoot)
    {
        // One pass without grouping. Start is null only when the source has no files at all.
        DateTime? oldest = null;
        DateTime? oldestMedia = null;
        var count = 0;
        var mediaHours = new HashSet<DateTime>();
        foreach (var f in EnumerateFilesSafe(sourceRoot))
        {
            count++;
            if (oldest is null || f.Mtime < oldest) oldest = f.Mtime;
            if (!IsMedia(f.Extension)) continue;
            if (oldestMedia is null || f.Mtime < oldestMedia) oldestMedia = f.Mtime;
            // Truncating to the hour makes media shot within the same hour collapse to one entry.
            mediaHours.Add(new DateTime(f.Mtime.Year, f.Mtime.Month, f.Mtime.Day, f.Mtime.Hour, 0, 0));
        }
        return (oldestMedia ?? oldest, count, mediaHours.ToList());
    }

    /// <summary>Wie viele Ordnertage ergeben die Aufnahmestunden bei diesem Tagesanker?</summary>
    public static int CountDays(IReadOnlyList<DateTime> mediaHours, int dayStartHour) =>
        mediaHours.Select(h => FolderDate(h, dayStartHour)).Distinct().Count();

    /// <summary>Ziel schon da mit gleicher Größe → Idempotenz-Skip. Ein verändertes Ziel mit zufällig gleicher
    /// Größe zählt als Duplikat.</summary>
    internal static bool IsDuplicate(string finalPath, long sourceSize) =>
        File.Exists(finalPath) && new FileInfo(finalPath).Length == sourceSize;

    /// <summary>
    /// Comparing sizes first avoids hashing files that cannot match, and a hashing error counts as
    /// "not the same".
    /// </summary>
    private static bool IsSameFile(string src, string target)
    {
        if (!File.Exists(target) || SafeLen(src) != SafeLen(target)) return false;
        try { return HashFile(src) == HashFile(target); } catch { return false; }
    }

    /// <summary>Kollision = der Name ist im Lauf schon vergeben oder am Ziel liegt eine Datei anderer Größe.</summary>
    private static bool IsNaturalCollision(string dir, string baseName, SourceFile f, HashSet<string> used)
    {
        // An existing file of equal size is not a collision; it is later treated as a possible
        // duplicate.
        var name = baseName + Path.GetExtension(f.Path);
        if (used.Contains(name)) return true;
        var path = Path.Combine(dir, name);
        return File.Exists(path) && new FileInfo(path).Length != f.Size;
    }

    /// <summary>Kleinster kollisionsfreier Basisname mit „_2", „_3", ...; frei = keine Endung der Gruppe belegt.</summary>
    internal static string ResolveGroupBaseName(string dir, string baseName, IEnumerable<string> exts, HashSet<string> used)
    {
        // Each entry is passed through Path.GetExtension, so both plain extensions and full file
        // names work.
        var extList = exts.Select(Path.GetExtension).ToList();
        if (GroupFree(dir, baseName, extList, used)) return baseName;
        for (var n = 2; ; n++)
        {
            var cand = $"{baseName}_{n}";
            if (GroupFree(dir, cand, extList, used)) return cand;
        }
    }

    /// <summary>
    /// Returns a candidate only if every file of the group has a file of equal size under it that
    /// this run did not write. It stops with null at the first free candidate.
    /// </summary>
    private static string? FindCopiedGroupBaseName(string dir, string baseName, IReadOnlyList<SourceFile> files, HashSet<string> used)
    {
        var extList = files.Select(f => Path.GetExtension(f.Path)).ToList();
        for (var n = 2; ; n++)
        {
            var cand = $"{baseName}_{n}";
            if (GroupFree(dir, cand, extList, used)) return null;
            if (files.All(f => !used.Contains(cand + Path.GetExtension(f.Path))
                                  && IsDuplicate(Path.Combine(dir, cand + Path.GetExtension(f.Path)), f.Size)))
                return cand;
        }
    }

    /// <summary>Frei, wenn keine Endung der Gruppe unter diesem Basisnamen im Lauf vergeben oder am Ziel vorhanden ist.</summary>
    private static bool GroupFree(string dir, string name, IEnumerable<string> exts, HashSet<string> used) =>
        exts.All(e =>
        {
            var n = name + e;
            return !used.Contains(n) && !File.Exists(Path.Combine(dir, n));
        });

    /// <summary>Warnt, wenn die Summe der Quellgrößen den freien Platz am Ziellaufwerk übersteigt (kein harter Block).</summary>
    private static void PrecheckFreeSpace(long need, string destRoot)
    {
        try
        {
            // Free space is queried for the volume root of the full path, and a path without a
            // root skips the check.
            var root = Path.GetPathRoot(Path.GetFullPath(destRoot));
            if (string.IsNullOrEmpty(root)) return;
            var free = new DriveInfo(root).AvailableFreeSpace;
            if (need > free)
                AppLog.Warn($"Card-Import: Quelle ~{need / 1048576} MB > frei {free / 1048576} MB " +
                            "(Dedup kann den echten Bedarf senken; kein harter Block).");
        }
        catch { /* Freiraum-Prüfung ist rein informativ */ }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and yields lazily. A folder's files come
    /// before its subfolders are visited, and sibling subfolders are visited in reverse of their
    /// listing order. Extensions are lowercased and Mtime is the local last-write time.
    /// </summary>
    private static IEnumerable<SourceFile> EnumerateFilesSafe(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] subdirs;
            // A folder whose subfolders cannot be listed still has its files tried.
            try { subdirs = Directory.GetDirectories(dir); } catch { subdirs = Array.Empty<string>(); }
            foreach (var sub in subdirs)
            {
                var name = Path.GetFileName(sub);
                if (!SkipDirs.Contains(name, StringComparer.OrdinalIgnoreCase))
                    stack.Push(sub);
            }
            string[] files;
            // A folder whose files cannot be listed is skipped without an error.
            try { files = Directory.GetFiles(dir); } catch { continue; }
            foreach (var file in files)
            {
                FileInfo info;
                try { info = new FileInfo(file); } catch { continue; }
                yield return new SourceFile(file, Path.GetExtension(file).ToLowerInvariant(), info.Length, info.LastWriteTime);
            }
        }
    }

    /// <summary>
    /// Files holds each source path with its kind, in the order BuildCopyUnit added them.
    /// </summary>
    internal sealed record CopyUnit(string ImagePath, string Stem, string ImageExt, long ImageSize, long TotalBytes,
        IReadOnlyList<(string Src, CopyFileKind Kind)> Files);

    /// <summary>
    /// Lets GroupCompanions group by folder and base name while ignoring letter case.
    /// </summary>
    private static readonly IEqualityComparer<(string Dir, string Base)> TupleComparer = new DirBaseComparer();

    private sealed class DirBaseComparer : IEqualityComparer<(string Dir, string Base)>
    {
        public bool Equals((string Dir, string Base) a, (string Dir, string Base) b) =>
            string.Equals(a.Dir, b.Dir, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Base, b.Base, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Lowercasing both parts makes names that differ only in case hash alike, matching the
        /// case-insensitive Equals.
        /// </summary>
        public int GetHashCode((string Dir, string Base) x) =>
            HashCode.Combine(x.Dir.ToLowerInvariant(), x.Base.ToLowerInvariant());
    }
}

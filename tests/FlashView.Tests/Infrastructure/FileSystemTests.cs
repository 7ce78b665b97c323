/*
 * Exercises the folder scan, the incremental adapter wrapped around it, the hiding of renders and
 * bakes behind their sources, and the crash-safe file swap. Each test builds its files in a fresh
 * temp folder, so the tests share no files. The swap test depends on the order of its steps: a
 * stranded tmp is kept with a marker and then recovered, a tmp without a marker is refused and
 * dropped, and last a normal swap replaces the target.
 */
using FlashView.Core.Abstractions;
using FlashView.Infrastructure.FileSystem;

namespace FlashView.Tests.Infrastructure;

public class FileSystemTests
{
    [Fact]
    public async Task Scanners_list_supported_files_of_the_tree_after_announcing_the_root()
    {
        string root = Directory.CreateTempSubdirectory("fv").FullName;
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        Directory.CreateDirectory(Path.Combine(root, ".cache"));
        // notes.txt has an unsupported extension and c.jpg lies in a dot-folder, so neither is in
        // the recursive result; the non-recursive scan also leaves out sub/b.CR3.
        foreach (var name in new[] { "a.jpg", "notes.txt", "sub/b.CR3", ".cache/c.jpg" })
            File.WriteAllBytes(Path.Combine(root, name), [1]);
        var scanner = new FolderScanner();

        Assert.Equal(["a.jpg", "b.CR3"], (await scanner.ScanAsync(root, recursive: true).ToListAsync()).Select(e => e.FileName).Order());
        Assert.Equal(["a.jpg"], (await scanner.ScanAsync(root, recursive: false).ToListAsync()).Select(e => e.FileName));

        // The adapter announces the root as discovered folders before any file, so item 0 is
        // checked on its own and the two items after it are the listed files.
        var items = await new IncrementalScannerAdapter(scanner).Scan(root, recursive: true).ReadAllAsync().ToListAsync();
        Assert.Equal((ScanItemKind.FoldersDiscovered, root), (items[0].Kind, items[0].FolderPath));
        Assert.Equal([ScanItemKind.File, ScanItemKind.File], items.Skip(1).Select(i => i.Kind));
    }

    [Fact]
    public async Task A_render_with_its_recipe_and_a_bake_beside_its_PSD_are_not_listed_themselves()
    {
        string root = Directory.CreateTempSubdirectory("fv").FullName;
        // IMG_1.CR3.fvedit is the recipe that makes IMG_1_edit.jpg a render of IMG_1.CR3, and
        // a_ext.psd.jpg has its PSD beside it; those two and the recipe itself do not show up as
        // entries.
        foreach (var name in new[] { "IMG_1.CR3", "IMG_1.CR3.fvedit", "IMG_1_edit.jpg", "IMG_1_edit2.jpg", "IMG_2_edit.jpg", "a_ext.psd", "a_ext.psd.jpg", "b.psd.jpg" })
            File.WriteAllBytes(Path.Combine(root, name), [1]);
        var session = new IncrementalScannerAdapter(new FolderScanner()).Scan(root, recursive: false);

        // Only items that carry an Entry are files. Ordinal order sorts the upper-case IMG names
        // before the lower-case a_ext and b names, which is the order of the expected list.
        var entries = (await session.ReadAllAsync().ToListAsync()).Where(i => i.Entry != null).Select(i => i.Entry!).ToList();
        // A saved copy, a render without recipe and a bake without PSD stay entries of their own.
        Assert.Equal(["IMG_1.CR3", "IMG_1_edit2.jpg", "IMG_2_edit.jpg", "a_ext.psd", "b.psd.jpg"], entries.Select(e => e.FileName).Order(StringComparer.Ordinal));
        // BindRenders reads the render map the session collected while scanning, so it runs after
        // the session has been read to the end; it points the CR3 entry's DisplayPath at its
        // hidden render.
        FlashView.Core.Editing.LivingEdit.BindRenders(entries, session.RendersBySource);
        Assert.Equal(Path.Combine(root, "IMG_1_edit.jpg"), entries.Single(e => e.Extension == ".CR3").DisplayPath);
    }

    [Fact]
    public void A_swap_cut_short_by_a_crash_after_its_marker_is_finished_at_the_next_start()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("fv").FullName, "a.jpg");
        // StrandedTmp.For gives the tmp path for the target, and the marker file is that path plus
        // MarkerSuffix.
        string tmp = StrandedTmp.For(path);
        File.WriteAllText(tmp, "new");

        // The swap failed and took the target with it: the tmp is the only copy and gets its marker.
        Assert.True(StrandedTmp.Cleanup(tmp, path, swapping: true, targetExisted: true, out var markerError));
        Assert.Null(markerError);
        // The process dies before promoting it; the next start does.
        Assert.True(StrandedTmp.Recover(path));
        Assert.Equal("new", File.ReadAllText(path));
        Assert.False(File.Exists(tmp + StrandedTmp.MarkerSuffix));

        // A tmp without marker is never promoted; a failed write that was not swapping drops it.
        File.WriteAllText(tmp, "stale");
        Assert.False(StrandedTmp.Recover(path));
        // When not swapping, the tmp is not kept: Cleanup returns false and deletes it, as the
        // next assert checks.
        Assert.False(StrandedTmp.Cleanup(tmp, path, swapping: false, targetExisted: true, out _));
        Assert.False(File.Exists(tmp));

        File.WriteAllText(tmp, "newer");
        // A normal swap moves the tmp over the existing target and leaves no tmp behind.
        FileSwap.SwapIntoPlace(tmp, path);
        Assert.Equal(("newer", false), (File.ReadAllText(path), File.Exists(tmp)));
    }

    [Fact]
    public void Only_sharing_violations_count_as_transient_locks()
    {
        // Of the two HResults only the first counts as a transient lock, while an
        // UnauthorizedAccessException counts whatever it carries.
        Assert.True(FileSwap.IsTransientLock(new IOException("", unchecked((int)0x80070020))));
        Assert.False(FileSwap.IsTransientLock(new IOException("", unchecked((int)0x80070005))));
        Assert.True(FileSwap.IsTransientLock(new UnauthorizedAccessException()));
    }
}

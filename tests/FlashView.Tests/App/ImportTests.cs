/*
 * Tests CardImportService's card import and copy-to-folder paths against real files in a temporary
 * folder, which Dispose deletes. NewFile creates each source file with a chosen write time.
 * Options fixes one import setup: it reads a "card" subfolder, renames by date and counter, and
 * nests year and date folders, so each test varies only the destination or the rename flag. The
 * tests check the counts in the returned summary, the files left on disk, and that repeat runs
 * skip files already imported.
 */
using FlashView.App.Services;
using FlashView.Core.Navigation;

namespace FlashView.Tests.App;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// Shared write time for the card files; the expected folder 2024/2024-05-06_Trip and the
    /// 20240506_ names in the tests follow from this date.
    /// </summary>
    private static readonly DateTime Shot = new(2024, 5, 6, 10, 0, 0);

    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder and no
    /// test sees another's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-import-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates the parent folders first so relative paths with subfolders work, and sets the write
    /// time after writing because writing the content would overwrite it.
    /// </summary>
    private string NewFile(string relative, string content, DateTime time)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTime(path, time);
        return path;
    }

    /// <summary>
    /// With Shot and the pattern {YYYY}{MM}{DD}_{###}, the first file of the day is expected as
    /// 20240506_001; Verify is on and EjectAfterCopy is off, so the run touches no device.
    /// </summary>
    private ImportOptions Options(string destination) => new(
        SourceRoot: Path.Combine(_dir, "card"), DestinationRoot: destination, ShootName: "Trip",
        RenamePattern: "{YYYY}{MM}{DD}_{###}", DayStartHour: 0, NestYear: true, NestDate: true,
        SplitByDay: false, RenameFiles: true, Verify: true, EjectAfterCopy: false);

    [Fact]
    public async Task Card_import_renames_into_year_and_date_folders_and_a_second_run_skips_it()
    {
        NewFile("card/DCIM/100CANON/IMG_0001.cr3", "raw", Shot);
        NewFile("card/DCIM/100CANON/IMG_0001.jpg", "jpeg", Shot);
        NewFile("card/DCIM/100CANON/IMG_0002.jpg", "jpeg 2", Shot.AddMinutes(1));
        // This file is not expected at the destination: the first run reports 3 copied, not 4.
        NewFile("card/System Volume Information/x.jpg", "skip", Shot);
        var destination = Path.Combine(_dir, "photos");
        var service = new CardImportService();

        var first = await service.ImportAsync(Options(destination));

        var shoot = Path.Combine(destination, "2024", "2024-05-06_Trip");
        // The 13 bytes are the sum of the copied contents: "raw" (3) + "jpeg" (4) + "jpeg 2" (6).
        Assert.Equal((3, 0, 0, 13L), (first.Copied, first.Skipped, first.Failed, first.Bytes));
        Assert.Equal([shoot], first.CreatedFolders);
        // IMG_0001.cr3 and IMG_0001.jpg are expected to share counter 001 while IMG_0002 gets 002;
        // ordinal ordering makes the check independent of the order GetFiles returns.
        Assert.Equal(["20240506_001.cr3", "20240506_001.jpg", "20240506_002.jpg"],
            Directory.GetFiles(shoot).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("jpeg 2", File.ReadAllText(Path.Combine(shoot, "20240506_002.jpg")));

        var second = await service.ImportAsync(Options(destination));
        Assert.Equal((0, 3, 0), (second.Copied, second.Skipped, second.Failed));

        // Without renaming, a same-named file from another card folder lands under a suffix, and
        // a further run finds it there.
        NewFile("card/DCIM/101CANON/IMG_0001.jpg", "other jpeg", Shot);
        // With renaming off, all four card files are expected to copy, including both IMG_0001.jpg
        // files from different card folders.
        var kept = Options(destination) with { RenameFiles = false };
        Assert.Equal(4, (await service.ImportAsync(kept)).Copied);
        // The repeat run is expected to skip all four, the suffixed copy included.
        var again = await service.ImportAsync(kept);
        Assert.Equal((0, 4), (again.Copied, again.Skipped));
    }

    [Fact]
    public async Task Card_import_above_the_open_folder_reports_a_created_folder_the_open_folder_holds()
    {
        NewFile("card/DCIM/IMG_0001.jpg", "jpeg", Shot);
        var destination = Path.Combine(_dir, "photos");
        var open = Directory.CreateDirectory(Path.Combine(destination, "2024")).FullName;

        var summary = await new CardImportService().ImportAsync(Options(destination));

        // The destination is above the open folder, not inside it, so only CreatedFolders can show
        // that the open folder gained content.
        Assert.False(PathScope.IsSameOrUnder(destination, open));
        Assert.Contains(summary.CreatedFolders, f => PathScope.IsSameOrUnder(f, open));
    }

    [Fact]
    public async Task Card_import_to_a_bad_destination_is_reported()
    {
        NewFile("card/DCIM/IMG_0001.jpg", "jpeg", Shot);
        // The destination is an existing file, so the folders for the shoot cannot be created
        // under it.
        var notAFolder = NewFile("file.txt", "x", Shot);

        // ThrowsAnyAsync also accepts subclasses of IOException, so the exact failure type is left
        // open.
        await Assert.ThrowsAnyAsync<IOException>(() => new CardImportService().ImportAsync(Options(notAFolder)));
    }

    [Fact]
    public async Task Copy_to_folder_verifies_brings_sidecars_and_renames_on_collision()
    {
        var a = NewFile("one/a.jpg", "a", Shot);
        NewFile("one/a.xmp", "<x/>", Shot);
        var b1 = NewFile("one/b.jpg", "b1", Shot);
        var b2 = NewFile("two/b.jpg", "b2", Shot);
        var target = Path.Combine(_dir, "out");
        var service = new CardImportService();

        // Three paths give four copies: a.xmp comes along as the sidecar of a.jpg, and the second
        // b.jpg lands as b_2.jpg.
        var first = await service.CopyToFolderAsync(new CopyToFolderOptions([a, b1, b2], target, Verify: true));

        Assert.Equal((4, 0, 0), (first.Copied, first.Skipped, first.Failed));
        Assert.Equal(["a.jpg", "a.xmp", "b.jpg", "b_2.jpg"], Directory.GetFiles(target).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal("b2", File.ReadAllText(Path.Combine(target, "b_2.jpg")));

        // Copying only a.jpg again still reports two skips, one for the image and one for its
        // sidecar.
        var second = await service.CopyToFolderAsync(new CopyToFolderOptions([a], target));
        Assert.Equal((0, 2), (second.Copied, second.Skipped));
        // Both b files are skipped, so the earlier b_2.jpg is expected to count as b2's copy.
        var third = await service.CopyToFolderAsync(new CopyToFolderOptions([b1, b2], target));
        Assert.Equal((0, 2), (third.Copied, third.Skipped));
    }
}

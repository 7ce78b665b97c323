/*
 * Round-trips AppSettings through a JSON file and checks language fallback, name-template
 * expansion, the ExifStore cache and AtomicFile, all inside a temp folder removed on Dispose.
 */
using System.Globalization;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.Tests.App;

public sealed class FoundationTests : IDisposable
{
    private static readonly DateTime Shot = new(2024, 5, 6, 10, 5, 0);

    private readonly string _dir = Directory.CreateTempSubdirectory("fv-app-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Settings_saved_are_loaded_back_with_mru_and_per_root_prefs()
    {
        var path = Path.Combine(_dir, "settings.json");
        var settings = AppSettings.Load(path);
        // A new file starts at the second supported thumbnail edge.
        Assert.Equal(AppSettings.SupportedThumbEdges[1], settings.ThumbEdge);
        settings.ThumbEdge = 640;
        settings.DefaultSortMode = SortMode.DateDesc;
        settings.ExifPanelTopOffset = 40;
        settings.TouchCopyTarget(@"D:\a");
        settings.TouchCopyTarget(@"D:\b");
        // "d:\A" repeats "D:\a" up to case, so it moves to the front with its new spelling. The
        // saved list is newest first and has no duplicates.
        settings.TouchCopyTarget(@"d:\A");
        settings.SetPrefsForRoot(@"D:\Photos", new RootPrefs { LastImagePath = @"D:\Photos\x.jpg" });
        settings.Save();

        var loaded = AppSettings.Load(path);

        Assert.Equal(640, loaded.ThumbEdge);
        Assert.Equal(SortMode.DateDesc, loaded.DefaultSortMode);
        Assert.Equal(40, loaded.ExifPanelTopOffset);
        Assert.Equal([@"d:\A", @"D:\b"], loaded.CopyTargets);
        // Root lookup ignores case. An unknown root gives prefs with a null LastImagePath, not
        // null.
        Assert.Equal(@"D:\Photos\x.jpg", loaded.GetPrefsForRoot(@"d:\photos").LastImagePath);
        Assert.Null(loaded.GetPrefsForRoot(@"D:\Other").LastImagePath);
    }

    [Fact]
    public void Unreadable_settings_give_the_defaults()
    {
        var path = Path.Combine(_dir, "settings.json");
        // Malformed JSON falls back to defaults, where CloudPreviewCount is 4.
        File.WriteAllText(path, "{ not json");

        Assert.Equal(4, AppSettings.Load(path).CloudPreviewCount);
    }

    [Fact]
    public void Strings_follow_the_ui_language_and_fall_back_to_english()
    {
        // de-AT resolves through its language to "de". A language with no strings, and the
        // invariant culture, get English.
        Assert.Equal("de", L.For(new CultureInfo("de-AT")).LangCode);
        Assert.Equal("en", L.For(new CultureInfo("fr-FR")).LangCode);
        Assert.Equal("en", L.For(CultureInfo.InvariantCulture).LangCode);
    }

    /// <summary>
    /// With Shot at 10:05 and counter 7, "{filename}-{hh}{mm}" gives "IMG_7-1005". An unclosed or
    /// unknown token gives the whole original name back.
    /// </summary>
    [Theory]
    [InlineData("{filename}-{hh}{mm}", "IMG_7-1005")]
    [InlineData("{YY}_{#}", "24_7")]
    [InlineData("{YYYY", "IMG_7")]
    [InlineData("{nope}", "IMG_7")]
    public void File_patterns_expand_or_keep_the_original_name(string pattern, string expected)
        => Assert.Equal(expected, NameTemplate.ExpandFileOrOriginal(pattern, Shot, "IMG_7", 7));

    /// <summary>
    /// Only date tokens expand. A time or counter token leaves the template as raw text.
    /// </summary>
    [Theory]
    [InlineData("{YYYY}-{MM} Trip", "2024-05 Trip")]
    [InlineData("Trip {hh}", "Trip {hh}")]
    [InlineData("Trip {###}", "Trip {###}")]
    public void Folder_templates_take_only_the_date(string template, string expected)
        => Assert.Equal(expected, NameTemplate.ExpandOrRaw(template, Shot));

    [Fact]
    public void Exif_cache_serves_a_stored_value_until_the_file_changes()
    {
        var image = Path.Combine(_dir, "a.jpg");
        var values = new ExifValues("Cam", "Lens", 50, 2.8, 0.01, 200, null, null, 6000, 4000, null, null);
        var store = new ExifStore(_dir);
        // The number is the stamp a lookup must match.
        store.Set(image, values, 111);
        // A null value is stored too, as known without EXIF.
        store.Set(Path.Combine(_dir, "b.jpg"), null, 222);
        store.FlushDirty();

        var reloaded = new ExifStore(_dir);

        Assert.True(reloaded.IsKnown(image, 111));
        Assert.True(reloaded.TryGet(image, out var served));
        Assert.Equal(values, served);
        Assert.True(reloaded.IsKnown(Path.Combine(_dir, "b.jpg"), 222));
        // Count covers only entries with values, so the null entry for b.jpg is known but not
        // counted.
        Assert.Equal(1, reloaded.Count);
        // A changed stamp makes the entry unknown.
        Assert.False(reloaded.IsKnown(image, 112));
    }

    [Fact]
    public void A_failing_atomic_write_leaves_the_old_file_and_no_tmp()
    {
        var path = Path.Combine(_dir, "data.json");
        AtomicFile.WriteAllText(path, "old");

        Assert.Throws<InvalidOperationException>(() => AtomicFile.Write(path, s =>
        {
            s.WriteByte(1);
            throw new InvalidOperationException();
        }));

        Assert.Equal("old", File.ReadAllText(path));
        // No temporary file stays beside the target.
        Assert.Equal([path], Directory.GetFiles(_dir));
    }
}

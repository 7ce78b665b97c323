/*
 * Tests the culling views. ImageSorter groups the grid by folder depth below the library root but
 * keeps rating sorts global. FilterViewModel keeps the images that match the chosen EXIF facet
 * values and counts each change through its callback. A facet whose value disappears falls back to
 * all, and reset clears every facet.
 */
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.Tests.Culling;

public sealed class CullingTests
{
    private static ImageEntry Entry(string relative)
    {
        var path = "/lib/" + relative;
        return new ImageEntry { Path = path, FolderPath = Path.GetDirectoryName(path)!, FileName = Path.GetFileName(path), Extension = ".jpg" };
    }

    [Fact]
    public void The_depth_box_groups_the_grid_by_year_then_shoot_with_the_settings_default()
    {
        ImageEntry[] entries = [Entry("2024/alps/a.jpg"), Entry("2023/zoo/b.jpg"), Entry("2023/beach/c.jpg")];
        var group = new AppSettings().DefaultGroupByShoot;
        // Depth 0 sorts by name only (abc). Depth 1 groups by year, 2023 first, giving b then c.
        // Depth 2 also groups by shoot, so 2023/beach (c) comes before 2023/zoo (b), then
        // 2024/alps (a).
        string Order(int depth) => string.Concat(ImageSorter.Sort(entries, SortMode.NameAsc, "/lib", group, depth).Select(e => e.FileName[0]));

        Assert.Equal("abc", Order(0));
        Assert.Equal("bca", Order(1));
        Assert.Equal("cba", Order(2));
        // Rating is a global axis: it sorts across the shoots.
        Assert.Equal("abc", string.Concat(ImageSorter.Sort(entries, SortMode.RatingDesc, "/lib", group, 2).Select(e => e.FileName[0])));
    }

    [Fact]
    public void Exif_facets_keep_the_images_with_the_chosen_values_and_reset_lets_all_through()
    {
        ImageEntry[] entries = [Entry("a.jpg"), Entry("b.jpg"), Entry("c.jpg")];
        // Only the camera and ISO positions are filled; c has no EXIF entry at all.
        var exif = new Dictionary<string, ExifValues>
        {
            [entries[0].Path] = new("Nikon", null, null, null, null, 400, null, null, null, null, null, null),
            [entries[1].Path] = new("Canon", null, null, null, null, 400, null, null, null, null, null, null),
        };
        int changes = 0;
        // The callback counts every filter change, which lets the asserts check how often the view
        // must refresh.
        var filter = new FilterViewModel(null!, () => changes++) { ExifLookup = e => exif.GetValueOrDefault(e.Path) };
        string Kept() => string.Concat(entries.Where(filter.Matches).Select(e => e.FileName[0]));
        filter.Camera.SetOptions(["Canon", "Nikon"]);
        // 400 and 400.4 are expected to become a single "ISO 400" option, at index 1; index 0 lets
        // all through.
        filter.Iso.SetValues([400, 400.4]);

        filter.Iso.Index = 1;
        // Once a facet is set, c is dropped because it has no EXIF values.
        Assert.Equal(("ab", "ISO 400"), (Kept(), filter.ExifFilterLabel));
        filter.Camera.Index = 2;
        // With options Canon and Nikon, index 2 picks Nikon; two index changes gave two callbacks.
        Assert.Equal(("a", "Nikon · ISO 400", 2), (Kept(), filter.ExifFilterLabel, changes));
        // A facet whose chosen value is gone falls back to all and filters again.
        filter.Camera.SetOptions(["Canon"]);
        // Nikon is no longer offered, so the camera facet falls back to all, a and b match again,
        // and a third change is reported.
        Assert.Equal(("ab", 3), (Kept(), changes));
        filter.ResetExifCommand.Execute(null);
        Assert.Equal(("abc", false), (Kept(), filter.IsActive));
    }
}

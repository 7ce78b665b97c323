/*
 * Tests FilterViewModel.Matches over ImageEntry lists built in a temp folder, with review data
 * seeded through a RatingsCache. Each Kept() call joins one character per surviving entry, so
 * every expected string lists the entries kept after the filter change above it, in order.
 */
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Domain;

namespace FlashView.Tests.App;

public sealed class FilterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-filter-").FullName;

    // The ratings cache flushes in the background; a flush racing the cleanup may leave its folder.
    public void Dispose() { try { Directory.Delete(_dir, recursive: true); } catch (IOException) { } }

    [Fact]
    public void Filters_keep_images_by_rating_colour_pick_reject_raw_name_and_date()
    {
        // The cache and the review store share one clock.
        var clock = new SystemClock();
        var cache = new RatingsCache(_dir, clock);
        ImageEntry Entry(string name, DateTime modified, ReviewMetadata? review)
        {
            var path = Path.Combine(_dir, name);
            // Entries with null review get no cache record, so city_04 stays unrated.
            if (review != null) cache.Update(path, review);
            return new ImageEntry { Path = path, FolderPath = _dir, FileName = name, Extension = Path.GetExtension(name), ModifiedUtc = modified };
        }
        ImageEntry[] entries =
        [
            Entry("beach_01.jpg", new DateTime(2024, 5, 6, 12, 0, 0), new ReviewMetadata { Rating = 5, ColorLabel = "Red", IsPicked = true }),
            Entry("beach_02.cr3", new DateTime(2024, 5, 10, 12, 0, 0), new ReviewMetadata { Rating = 3, ColorLabel = "Green" }),
            Entry("city_03.jpg", new DateTime(2024, 5, 6, 12, 0, 0), new ReviewMetadata { Rating = 1, IsRejected = true }),
            Entry("city_04.jpg", new DateTime(2024, 4, 1, 12, 0, 0), null),
        ];
        int changes = 0;
        var filter = new FilterViewModel(new XmpReviewStore(cache, clock), () => changes++);
        // [^5] is the digit just before a three-letter extension: "beach_01.jpg" gives '1' and
        // "beach_02.cr3" gives '2'.
        string Kept() => string.Concat(entries.Where(filter.Matches).Select(e => e.FileName[^5]));

        Assert.Equal("1234", Kept());
        filter.RatingMode = RatingMode.AtLeast;
        // The star is passed as an int here and as a string at the AtMost step, so the command
        // accepts both. AtLeast 3 keeps the ratings 5 and 3.
        filter.ToggleStarCommand.Execute(3);
        Assert.Equal("12", Kept());
        filter.RatingMode = RatingMode.Exact;
        Assert.Equal("2", Kept());
        filter.RatingMode = RatingMode.AtMost;
        filter.ToggleStarCommand.Execute("0");
        // Only the unrated city_04 passes.
        Assert.Equal("4", Kept());
        filter.ClearCommand.Execute(null);
        filter.ToggleColorCommand.Execute("Red");
        Assert.Equal("1", Kept());
        filter.ClearCommand.Execute(null);
        filter.OnlyPicked = true;
        Assert.Equal("1", Kept());
        filter.ClearCommand.Execute(null);
        filter.RejectMode = RejectFilterMode.Only;
        Assert.Equal("3", Kept());
        filter.RejectMode = RejectFilterMode.Hide;
        // Hide drops only the rejected city_03.
        Assert.Equal("124", Kept());
        filter.ClearCommand.Execute(null);
        filter.RawMode = RawFilterMode.Only;
        Assert.Equal("2", Kept());
        filter.RawMode = RawFilterMode.Hide;
        Assert.Equal("134", Kept());
        filter.RawMode = RawFilterMode.Show;
        // The padded, upper-case text still matches both beach files.
        filter.SetNameFilter(" BEACH ");
        Assert.Equal("12", Kept());
        // Toggling inverts the name match.
        filter.ToggleNameFilterCommand.Execute(null);
        Assert.Equal("34", Kept());
        filter.ClearCommand.Execute(null);
        // From and To on the same date keep both entries modified at noon that day, so DateTo
        // includes the whole day.
        filter.DateFrom = new DateTime(2024, 5, 6);
        filter.DateTo = new DateTime(2024, 5, 6);
        Assert.Equal("13", Kept());
        // The callback counts filter changes.
        Assert.True(changes > 0);
    }

    [Fact]
    public void The_edit_filter_keeps_the_edited_images_then_the_originals_with_their_renders_unbound()
    {
        // A non-null render marks the entry as edited.
        ImageEntry Entry(string name, string? render = null)
            => new() { Path = Path.Combine(_dir, name), FolderPath = _dir, FileName = name, Extension = Path.GetExtension(name), RenderPath = render };
        var entries = new List<ImageEntry> { Entry("a.cr3", Path.Combine(_dir, "a_edit.jpg")), Entry("b.jpg"), Entry("c_ext.psd") };
        var filter = new FilterViewModel(new XmpReviewStore(new RatingsCache(_dir, new SystemClock()), new SystemClock()), () => { });
        string Kept() => string.Concat(entries.Where(filter.Matches).Select(e => e.FileName[0]));

        // The first toggle, with no name text set, keeps a and c.
        filter.ToggleNameFilterCommand.Execute(null);
        Assert.Equal("ac", Kept());
        // The second toggle switches to originals only.
        filter.ToggleNameFilterCommand.Execute(null);
        Assert.True(filter.ShowOriginalsOnly);
        FlashView.Core.Editing.LivingEdit.UnbindRenders(entries);
        // After unbinding, a counts as an original again.
        Assert.Equal("ab", Kept());
        Assert.Equal(entries[0].Path, entries[0].DisplayPath);
    }
}

/*
 * Tests the sorter and navigator and the histogram. ImageSorter orders entries and ImageNavigator
 * steps through them, stopping at either end. HistogramData counts one value per pixel and channel
 * from a BGRA buffer.
 */
using FlashView.Core.Domain;
using FlashView.Core.Imaging;
using FlashView.Core.Navigation;

namespace FlashView.Tests.Core;

public class NavigationTests
{
    private static ImageEntry Entry(string name, int day) => new()
    {
        Path = "/p/" + name, FolderPath = "/p", FileName = name, Extension = Path.GetExtension(name),
        ModifiedUtc = new DateTimeOffset(2024, 1, day, 0, 0, 0, TimeSpan.Zero),
    };

    [Fact]
    public void Sorted_entries_navigate_in_order_and_stop_at_the_ends()
    {
        // DateDesc puts the newest first: a (day 3), b (day 2), c (day 1).
        var entries = ImageSorter.Sort([Entry("c.jpg", 1), Entry("a.jpg", 3), Entry("b.jpg", 2)], SortMode.DateDesc).ToList();
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], entries.Select(e => e.FileName));

        var nav = new ImageNavigator(entries);
        Assert.True(nav.Next());
        Assert.Equal("b.jpg", nav.Current!.FileName);
        // End jumps to the last entry, where Next has nowhere to go and returns false.
        Assert.True(nav.End());
        Assert.False(nav.Next());
        Assert.True(nav.Home());
        Assert.Equal("a.jpg", nav.Current!.FileName);
    }

    [Fact]
    public void Histogram_counts_each_channel()
    {
        // Two BGRA pixels: pure red and mid grey.
        var px = new byte[] { 0, 0, 255, 255, 128, 128, 128, 255 };
        // Each pixel adds one count per channel: red's R lands in bin 255 and grey's in 128, so R
        // sums to the pixel count 2.
        var h = HistogramData.FromBgra(px, 2, 1, 8);
        Assert.Equal(1, h.R[255]);
        Assert.Equal(1, h.R[128]);
        Assert.Equal(1, h.B[0]);
        Assert.Equal(2, h.R.Sum());
    }
}

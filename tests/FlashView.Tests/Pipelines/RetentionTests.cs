/*
 * Checks four cache rules. CacheRetention picks which preview entries to drop to get under a byte
 * budget. SingleFlight lets concurrent calls for one path share a single task and does not keep
 * failures. The thumbnail warm-up walks out from a centre index. ThumbnailBackend fills the EXIF
 * store during the catalog touch only when ExifEnabled is set. Each test instance gets its own
 * temp directory, and Dispose deletes it.
 */
using FlashView.App.Services;
using FlashView.Core.Caching;
using static FlashView.Tests.Infrastructure.Fixtures;

namespace FlashView.Tests.Pipelines;

public sealed class RetentionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory and cannot
    /// see another test's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-retain-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Previews_off_the_list_go_first_then_the_farthest_ahead_and_the_neighbours_stay()
    {
        // Cursor at 10 moving forward, 2 protected on each side, 100 bytes each, budget 300.
        CacheRetention.Item[] items =
        [
            new("near", 100, 11), new("back", 100, 4), new("ahead", 100, 14),
            new("gone", 100, null), new("far-back", 100, 0), new("prev", 100, 9),
        ];

        // The six entries total 600 bytes, so 300 must go: three entries. The entries at 11 and 9
        // lie within 2 of the cursor and stay. Moving forward, the unindexed entry goes first,
        // then the one ahead at 14, then far-back at 0. It goes before back at 4.
        Assert.Equal(["gone", "ahead", "far-back"], CacheRetention.SelectEvictions(items, 10, +1, 300, 2));
        // Moving backward, the two entries behind the cursor go after the unindexed one, farthest
        // first (0, then 4). The one ahead at 14 survives.
        Assert.Equal(["gone", "far-back", "back"], CacheRetention.SelectEvictions(items, 10, -1, 300, 2));
        // A total exactly equal to the budget (600) counts as within it, so nothing is evicted.
        Assert.Empty(CacheRetention.SelectEvictions(items, 10, +1, 600, 2));
        // Only protected entries left: the cache stays over budget rather than drop them.
        Assert.Empty(CacheRetention.SelectEvictions([new("near", 500, 11)], 10, +1, 100, 2));
    }

    [Fact]
    public async Task Concurrent_decodes_of_one_path_run_once_and_a_failure_is_not_kept()
    {
        // SingleFlight is keyed by path; the two paths below differ only in letter case.
        var flight = new SingleFlight<int>();
        var gate = new TaskCompletionSource<int>();
        int runs = 0;
        // The first factory returns a task that stays pending until the gate is set, so the second
        // call arrives while the first is still in flight.
        Task<int> first = flight.RunAsync(@"C:\a.jpg", () => { runs++; return gate.Task; });
        Task<int> second = flight.RunAsync(@"c:\A.JPG", () => { runs++; return Task.FromResult(-1); });
        gate.SetResult(7);

        // The second call joined the first call's task, so its own factory never ran: both results
        // are 7 and runs stays 1.
        Assert.Equal((7, 7, 1), (await first, await second, runs));
        // The failed run's exception reaches the caller, and the next call for the same key must
        // not get it back.
        await Assert.ThrowsAsync<IOException>(() => flight.RunAsync("b", () => Task.FromException<int>(new IOException())));
        // The failure was not cached, so this call runs its own factory and returns 2.
        Assert.Equal(2, await flight.RunAsync("b", () => Task.FromResult(2)));
        // Every entry is removed once its task completes, whether it succeeded or failed.
        Assert.Equal(0, flight.InFlightCount);
    }

    [Fact]
    public void The_warm_up_walks_out_from_the_centre()
    {
        // With 8 items and centre 2, the order alternates right then left (3, 1, 4, 0). Once the
        // left side is used up it continues rightwards only (5, 6, 7).
        Assert.Equal([2, 3, 1, 4, 0, 5, 6, 7], Enumerable.Range(0, 8).Select(k => ThumbnailCache.OffsetIndex(8, 2, k)));
    }

    [Fact]
    public void With_exif_on_the_warm_up_fills_the_exif_store_for_stale_files()
    {
        string path = Path.Combine(_dir, "a.jpg");
        // A JPEG with one ASCII EXIF tag, whose value the store later reports as Camera.
        File.WriteAllBytes(path, Jpeg(4, exif: Tiff((true, [(0x10F, 2, "NIKON")]))));
        long mtime = File.GetLastWriteTimeUtc(path).Ticks;
        var store = new ExifStore(_dir);
        // Default settings: the catalog touch leaves the catalog inactive and the file still
        // stale, and it records nothing.
        var off = new ThumbnailBackend(new ThumbCache(_dir, 480), store, new AppSettings());
        off.TouchCatalog(path, _dir, "a.jpg", mtime);
        Assert.False(off.IsCatalogActive());
        Assert.True(off.IsCatalogStale(_dir, "a.jpg", mtime));

        // Shares the same store as the backend above, so the assertions below show what this
        // backend wrote.
        var on = new ThumbnailBackend(new ThumbCache(_dir, 480), store, new AppSettings { ExifEnabled = true });
        on.TouchCatalog(path, _dir, "a.jpg", mtime);

        Assert.True(on.IsCatalogActive());
        Assert.False(on.IsCatalogStale(_dir, "a.jpg", mtime));
        // Staleness is judged against the stored modification time, so a time one tick later
        // counts as stale again.
        Assert.True(on.IsCatalogStale(_dir, "a.jpg", mtime + 1));
        Assert.True(store.TryGet(path, out var values));
        Assert.Equal("NIKON", values!.Camera);
    }
}

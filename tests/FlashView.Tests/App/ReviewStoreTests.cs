/*
 * Tests XmpReviewStore and RatingsCache against real files. The store writes a review to an .xmp
 * sidecar for a raw file and into the JPEG itself for a .jpg. A second store with its own cache
 * must read both back, and clearing a review must undo the write. Writes finish in the background,
 * so SetAndWaitAsync subscribes to the store's success and failure events before calling Set and
 * waits for the event that names the same path. The cache test stores a review, flushes and
 * reloads it, then checks that a later file time makes the store read the file again.
 */
using FlashView.App.Services;
using FlashView.Core.Domain;

namespace FlashView.Tests.App;

public sealed class ReviewStoreTests : IDisposable
{
    // SOI, APP0, SOS, EOI: the smallest file the JPEG patcher walks.
    private static readonly byte[] PlainJpeg =
    [
        0xFF, 0xD8,
        0xFF, 0xE0, 0x00, 0x06, (byte)'J', (byte)'F', (byte)'I', (byte)'F',
        0xFF, 0xDA, 0x00, 0x02, 0x11, 0x22,
        0xFF, 0xD9,
    ];

    /// <summary>
    /// One temporary folder per test instance; cache folders are created inside it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-review-").FullName;
    private readonly SystemClock _clock = new();

    // The ratings cache flushes in the background; a flush racing the cleanup may leave its folder.
    public void Dispose() { try { Directory.Delete(_dir, recursive: true); } catch (IOException) { } }

    /// <summary>
    /// Writes raw bytes so the JPEG tests start from an exact, known file.
    /// </summary>
    private string NewFile(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Subscribing before Set means a fast write cannot finish unseen. TrySet* tolerates repeated
    /// events, and the ten-second WaitAsync turns a lost event into a TimeoutException that fails
    /// the test.
    /// </summary>
    private static async Task SetAndWaitAsync(XmpReviewStore store, string path, ReviewMetadata review)
    {
        var written = new TaskCompletionSource();
        store.WriteSucceeded += (p, _, _) => { if (p == path) written.TrySetResult(); };
        store.WriteFailed += (p, ex) => { if (p == path) written.TrySetException(ex); };
        store.Set(path, review);
        await written.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The model always holds "Green"; the chosen format only decides the text written to the
    /// sidecar.
    /// </summary>
    [Theory]
    [InlineData(ColorLabelFormat.LightroomLocalized, "Grün")]
    [InlineData(ColorLabelFormat.UniversalEnglish, "Green")]
    public async Task Reviews_written_to_a_sidecar_and_into_a_jpeg_are_read_back_by_a_new_store(ColorLabelFormat format, string label)
    {
        var raw = NewFile("a.cr3", [1, 2, 3]);
        var jpeg = NewFile("b.jpg", PlainJpeg);
        // The format delegate is passed in so each theory case can pick its own label format.
        var store = new XmpReviewStore(new RatingsCache(Path.Combine(_dir, "cache1"), _clock), _clock, () => format);

        await SetAndWaitAsync(store, raw, new ReviewMetadata { Rating = 4, ColorLabel = "Green", IsPicked = true });
        await SetAndWaitAsync(store, jpeg, new ReviewMetadata { Rating = 2, ColorLabel = "Green", IsRejected = true });

        // The sidecar for a.cr3 is expected at a.xmp, next to the raw file with the extension
        // replaced.
        Assert.Contains($"xmp:Label=\"{label}\"", File.ReadAllText(Path.Combine(_dir, "a.xmp")));
        var bytes = File.ReadAllBytes(jpeg);
        // The SOI bytes stay first and the rest of the original file ends the patched file, so the
        // review data is expected between the two.
        Assert.Equal(PlainJpeg[..2], bytes[..2]);
        Assert.Equal(PlainJpeg[2..], bytes[^PlainJpeg[2..].Length..]);
        // A new store with a separate cache folder and no format delegate must take both reviews
        // from the files themselves.
        var fresh = new XmpReviewStore(new RatingsCache(Path.Combine(_dir, "cache2"), _clock), _clock);
        var r = fresh.Get(raw);
        var j = fresh.Get(jpeg);
        // Flags never set come back as null, not false: IsRejected on the raw file and IsPicked on
        // the JPEG.
        Assert.Equal((4, "Green", true, (bool?)null), (r.Rating, r.ColorLabel, r.IsPicked, r.IsRejected));
        Assert.Equal((2, "Green", (bool?)null, true), (j.Rating, j.ColorLabel, j.IsPicked, j.IsRejected));

        // An empty review is expected to delete the sidecar and restore the JPEG byte for byte.
        await SetAndWaitAsync(store, raw, new ReviewMetadata());
        await SetAndWaitAsync(store, jpeg, new ReviewMetadata());
        Assert.False(File.Exists(Path.Combine(_dir, "a.xmp")));
        Assert.Equal(PlainJpeg, File.ReadAllBytes(jpeg));
    }

    [Fact]
    public async Task In_a_raw_and_jpeg_pair_only_the_raw_keeps_its_review_in_the_shared_sidecar()
    {
        // p.cr3 and p.jpg share one sidecar name, p.xmp.
        var raw = NewFile("p.cr3", [1, 2, 3]);
        var jpeg = NewFile("p.jpg", PlainJpeg);
        var store = new XmpReviewStore(new RatingsCache(Path.Combine(_dir, "cache"), _clock), _clock);

        await SetAndWaitAsync(store, raw, new ReviewMetadata { Rating = 4 });
        await SetAndWaitAsync(store, jpeg, new ReviewMetadata { Rating = 1 });

        // Delete takes the sidecar along with the RAW alone (LivingEditCompanionsFor asks IsJpeg).
        Assert.Equal((false, true), (XmpReviewStore.IsJpeg(raw), XmpReviewStore.IsJpeg(jpeg)));
        // The shared sidecar is expected to hold the raw file's 4, not the 1 set on the JPEG,
        // which went into the JPEG itself.
        Assert.Equal(4, XmpSidecarStore.Read(jpeg).Rating);
    }

    [Fact]
    public async Task Ratings_cache_serves_a_stored_review_and_drops_it_when_the_file_changes()
    {
        var jpeg = NewFile("c.jpg", PlainJpeg);
        var cacheBase = Path.Combine(_dir, "cache");
        var cache = new RatingsCache(cacheBase, _clock);
        await SetAndWaitAsync(new XmpReviewStore(cache, _clock), jpeg, new ReviewMetadata { Rating = 3 });
        // Flushing writes the folder's entries under cacheBase so that a new cache instance can
        // load them.
        cache.FlushFolder(_dir);

        var reloaded = new RatingsCache(cacheBase, _clock);
        // EnsureLoaded reads the folder's stored entries before TryGet; the entry is then served
        // from the cache, not from the file.
        reloaded.EnsureLoaded(_dir);
        Assert.True(reloaded.TryGet(jpeg, out var served));
        Assert.Equal(3, served.Rating);

        // Another tool rewrites the rating: the stored review no longer matches the file's time.
        XmpJpegPatcher.Write(jpeg, new ReviewMetadata { Rating = 5 }, ColorLabelFormat.UniversalEnglish);
        // Moving the write time a minute ahead makes the stored entry stale, so Get must return
        // the 5 now in the file.
        File.SetLastWriteTimeUtc(jpeg, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(5, new XmpReviewStore(reloaded, _clock).Get(jpeg).Rating);
    }
}

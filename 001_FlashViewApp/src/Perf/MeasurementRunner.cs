/*
 * Measures image-handling performance for a list of image files, either one it builds by scanning
 * a folder (and timing the scan) or one the caller supplies. An evenly spaced sample of at most
 * 200 entries goes one at a time through three stages: a thumbnail cache (Stage 0), a width-capped
 * decode (Stage 1), and an uncapped decode of every fifth sampled entry (Stage 2). Each successful
 * call's time is kept overall and grouped by extension. Every entry then passes through a second
 * thumbnail cache in parallel. The native sizes read in Stage 0 become megapixel percentiles, size
 * buckets and landscape/portrait counts, and all cache files are written under a per-run temp
 * folder.
 */
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Infrastructure.FileSystem;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Perf;

/// <summary>
/// Runs the in-app perf scenario: scan a folder, decode a capped sample of images
/// (Stage 0/1/2), then time a parallel thumbnail pass over all entries.
/// Temp caches are always cleaned up.
/// </summary>
public static class MeasurementRunner
{
    private const int MaxColdSamples = 200;     // sample cap for the cold latency stages
    /// <summary>
    /// Example: with 1,000 entries the sample holds 200, and Stage 2 decodes the 40 at sample
    /// positions 0, 5, 10 and so on up to 195.
    /// </summary>
    private const int Stage2SampleStride = 5;   // subset of samples for the full-res decode
    private const int ScreenFitWidth = 4000;    // Stage 1 "typical decode" target width
    private const int ThumbEdge = 480;          // thumbnail longest edge

    /// <summary>
    /// Bundles the performance block, the dimension aggregates built from Stage 0, the Stage 0
    /// throughput and the number of successful Stage 0 decodes.
    /// </summary>
    public sealed record Result(
        PerformanceBlock Performance,
        Percentiles? Megapixels,
        Dictionary<string, int> MegapixelBuckets,
        AspectRatioBlock AspectRatio,
        double Stage0ThroughputMBps,
        int Stage0ThroughputSamples);

    /// <summary>
    /// Scan <paramref name="rootPath"/> (records folder-scan time) then measure.
    /// </summary>
    public static async Task<Result> RunAsync(string rootPath, bool recursive, ISystemInfo systemInfo,
                                              IProgress<string>? progress = null, string? cacheBase = null,
                                              CancellationToken ct = default)
    {
        progress?.Report("Scanne Verzeichnis...");
        var scanner = new FolderScanner();
        var entries = new List<ImageEntry>();
        // The timer spans the whole enumeration, including the list appends, and its result is
        // handed to the other overload as folderScanMs.
        var scanSw = Stopwatch.StartNew();
        await foreach (var e in scanner.ScanAsync(rootPath, recursive, ct).ConfigureAwait(false))
            entries.Add(e);
        scanSw.Stop();

        return await RunAsync(entries, systemInfo, scanSw.Elapsed.TotalMilliseconds,
            progress, cacheBase, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Used when there are no entries: the scan time is kept, files per second is 0, megapixels is
    /// null and every stage block is left at its defaults.
    /// </summary>
    private static Result EmptyResult(double scanMs) => new(
        new PerformanceBlock
        {
            FolderScan = new FolderScanPerf { TotalMs = (long)scanMs, FilesPerSec = 0 },
            Stage0 = new StagePercentiles(),
            Stage1Cold = new StagePercentiles(),
            Stage2Cold = new StagePercentiles(),
            Worker = new WorkerPerf(),
        },
        null, new Dictionary<string, int>(), new AspectRatioBlock(), 0, 0);

    /// <summary>
    /// With 450 entries and a cap of 200, step is 2.25, so the picked indices are 0, 2, 4, 6, 9 and
    /// so on, ending at 447. Because i * step stays below Count, no index is out of range. At or
    /// under the cap, the whole list is copied.
    /// </summary>
    private static List<ImageEntry> SampleEvenly(IReadOnlyList<ImageEntry> entries, int maxCount)
    {
        if (entries.Count <= maxCount)
            return entries.ToList();
        var step = (double)entries.Count / maxCount;
        var list = new List<ImageEntry>(maxCount);
        for (var i = 0; i < maxCount; i++)
            list.Add(entries[(int)(i * step)]);
        return list;
    }

    private static (Percentiles? Megapixels, Dictionary<string, int> Buckets, AspectRatioBlock Aspect) AggregateDimensions(List<(int W, int H)> dims)
    {
        var mps = new List<double>();
        var buckets = new Dictionary<string, int> { ["<=12"] = 0, ["12-24"] = 0, ["24-45"] = 0, [">45"] = 0 };
        var landscape = 0;
        var portrait = 0;

        foreach (var (w, h) in dims)
        {
            // Non-positive sizes are skipped, so they count in no bucket, no percentile and
            // neither orientation.
            if (w <= 0 || h <= 0) continue;
            // Example: 6000 x 4000 gives 24.0 MP, which lands in "12-24" because each upper bound
            // is inclusive.
            var mp = (double)w * h / 1_000_000.0;
            mps.Add(mp);
            if (mp <= 12) buckets["<=12"]++;
            else if (mp <= 24) buckets["12-24"]++;
            else if (mp <= 45) buckets["24-45"]++;
            else buckets[">45"]++;

            // Square images count as landscape.
            if (w >= h) landscape++; else portrait++;
        }

        // When no entry has a usable size, megapixels is null rather than an empty statistic.
        var megapixels = mps.Count > 0 ? PerfStats.FromSamples(mps, 2) : null;
        var aspect = new AspectRatioBlock { Landscape = landscape, Portrait = portrait };
        return (megapixels, buckets, aspect);
    }

    private static void AddByExtension(Dictionary<string, List<double>> bucket, string ext, double ms)
    {
        // Keys are lowercased and an empty extension becomes "(none)", so ".JPG" and ".jpg" share
        // one list.
        var key = string.IsNullOrEmpty(ext) ? "(none)" : ext.ToLowerInvariant();
        if (!bucket.TryGetValue(key, out var list))
            bucket[key] = list = new List<double>();
        list.Add(ms);
    }

    private static Dictionary<string, PerExtensionStages> BuildByExtension(
        Dictionary<string, List<double>> stage0,
        Dictionary<string, List<double>> stage1,
        Dictionary<string, List<double>> stage2)
    {
        var result = new Dictionary<string, PerExtensionStages>(StringComparer.OrdinalIgnoreCase);
        // The key set is the union of all three stages, so an extension that failed everywhere
        // except Stage 1 or 2 still gets an entry.
        var keys = new HashSet<string>(stage0.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var k in stage1.Keys) keys.Add(k);
        foreach (var k in stage2.Keys) keys.Add(k);

        foreach (var key in keys)
        {
            // Samples reflects successful Stage 0 timings only. For a key missing from Stage 0 it
            // is 0.
            var samples = stage0.TryGetValue(key, out var s0) ? s0.Count : 0;
            result[key] = new PerExtensionStages
            {
                Samples = samples,
                Stage0 = stage0.TryGetValue(key, out var a) ? ToStage(new List<double>(a)) : null,
                Stage1Cold = stage1.TryGetValue(key, out var b1) ? ToStage(new List<double>(b1)) : null,
                Stage2Cold = stage2.TryGetValue(key, out var c) ? ToStage(new List<double>(c)) : null,
            };
        }

        return result;
    }

    private static StagePercentiles ToStage(List<double> samples)
    {
        if (samples.Count == 0)
            return new StagePercentiles { Samples = 0, MedianMs = 0, P95Ms = 0, MaxMs = 0 };

        // Sorting ascending makes samples[^1] the maximum, and Percentile receives the sorted
        // list. This reorders the caller's list.
        samples.Sort();
        return new StagePercentiles
        {
            Samples = samples.Count,
            MedianMs = Math.Round(PerfStats.Percentile(samples, 0.50), 2),
            P95Ms = Math.Round(PerfStats.Percentile(samples, 0.95), 2),
            MaxMs = Math.Round(samples[^1], 2),
        };
    }

    /// <summary>
    /// Converts raw Stopwatch ticks to milliseconds. With a Frequency of 10,000,000, a difference
    /// of 25,000 ticks gives 2.5 ms.
    /// </summary>
    private static double ElapsedMs(long startTimestamp) =>
        (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Measure the given <paramref name="entries"/> (folder-scan time supplied by the caller).
    /// </summary>
    public static async Task<Result> RunAsync(IReadOnlyList<ImageEntry> entries, ISystemInfo systemInfo,
                                              double folderScanMs = 0,
                                              IProgress<string>? progress = null, string? cacheBase = null,
                                              CancellationToken ct = default)
    {
        // Defaults to LocalApplicationData\FlashView. The GUID suffix gives each run its own
        // folder, so runs sharing a cacheBase do not mix their cache files.
        var tempBase = Path.Combine(cacheBase ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlashView"),
            "bench-temp-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Creation happens inside try, so the finally block also removes the folder on the
            // early return for empty input.
            Directory.CreateDirectory(tempBase);
            if (entries.Count == 0)
                return EmptyResult(folderScanMs);

            // --- Cold-cache latency stages (Stage 0 / 1 / 2) on an evenly spaced sample ---
            var sample = SampleEvenly(entries, MaxColdSamples);
            progress?.Report($"Stage 0 ({sample.Count} Bilder)...");

            var stage0CacheDir = Path.Combine(tempBase, "stage0");
            var stage0Cache = new ThumbCache(stage0CacheDir, ThumbEdge);

            var stage0Samples = new List<double>(sample.Count);
            var dims = new List<(int W, int H)>(sample.Count);
            var stage0ByExt = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            long totalBytes = 0;
            var stage0Sw = Stopwatch.StartNew();

            foreach (var entry in sample)
            {
                ct.ThrowIfCancellationRequested();
                long size = 0;
                // If the size lookup throws, size stays 0: the file is still timed but adds no
                // bytes to throughput.
                try { size = new FileInfo(entry.Path).Length; } catch { }

                var t = Stopwatch.GetTimestamp();
                try
                {
                    // Only the GetThumb call is inside the timed span. Size, dimensions and bytes
                    // are recorded only when it returns, so failed files affect neither the
                    // statistics nor the byte total.
                    var result = stage0Cache.GetThumb(entry.Path, true, default(FileStamp));
                    var elapsed = ElapsedMs(t);
                    stage0Samples.Add(elapsed);
                    dims.Add((result.NativeW, result.NativeH));
                    totalBytes += size;
                    AddByExtension(stage0ByExt, entry.Extension, elapsed);
                }
                catch { /* single failed decode must not abort the bench */ }
            }

            stage0Sw.Stop();
            // Throughput divides decoded megabytes by the loop's full wall time, including size
            // lookups and failed attempts. Example: 300 MB in 12 s gives 25 MB/s.
            var stage0ThroughputMBps = stage0Sw.Elapsed.TotalSeconds > 0
                ? (totalBytes / 1024.0 / 1024.0) / stage0Sw.Elapsed.TotalSeconds : 0;

            progress?.Report($"Stage 1 ({sample.Count} Bilder)...");
            // This decoder instance is reused for Stage 2.
            var stage1Decoder = new WicJpegDecoder();
            var stage1Samples = new List<double>(sample.Count);
            var stage1ByExt = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in sample)
            {
                ct.ThrowIfCancellationRequested();
                var t = Stopwatch.GetTimestamp();
                try
                {
                    var decoded = await stage1Decoder.DecodeAsync(entry.Path, ScreenFitWidth, ct).ConfigureAwait(false);
                    // The cast sits inside the timed try block, so a NativeSource that is not a
                    // BitmapSource throws and that sample is dropped.
                    _ = (BitmapSource)decoded.NativeSource;
                    var elapsed = ElapsedMs(t);
                    stage1Samples.Add(elapsed);
                    AddByExtension(stage1ByExt, entry.Extension, elapsed);
                }
                catch { }
            }

            progress?.Report("Stage 2 (Full-Res Sample)...");
            // Selection is by position in the sample (0, 5, 10, ...), not in the full entry list.
            var stage2Sample = sample.Where((_, i) => i % Stage2SampleStride == 0).ToList();
            var stage2Samples = new List<double>(stage2Sample.Count);
            var stage2ByExt = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in stage2Sample)
            {
                ct.ThrowIfCancellationRequested();
                var t = Stopwatch.GetTimestamp();
                try
                {
                    // A null maxWidth requests a decode with no width cap, unlike Stage 1's 4000.
                    var decoded = await stage1Decoder.DecodeAsync(entry.Path, maxWidth: null, ct).ConfigureAwait(false);
                    _ = (BitmapSource)decoded.NativeSource;
                    var elapsed = ElapsedMs(t);
                    stage2Samples.Add(elapsed);
                    AddByExtension(stage2ByExt, entry.Extension, elapsed);
                }
                catch { }
            }

            // --- Parallel thumbnail pass over all entries ---
            progress?.Report($"Worker-Simulation ({entries.Count} Bilder)...");
            // This cache uses its own "worker" subfolder, so thumbnails already produced in Stage
            // 0 are not reused here.
            var workerCache = new ThumbCache(Path.Combine(tempBase, "worker"), ThumbEdge);
            // ProcessorCount minus two, kept between 2 and 12. Examples: 4 cores gives 2, 8 gives
            // 6, and 16 gives 14, which is clamped to 12.
            var bSlots = Math.Clamp(systemInfo.ProcessorCount - 2, 2, 12);
            var workerSw = Stopwatch.StartNew();

            // Task.Run moves the blocking Parallel.ForEach off the calling thread. On
            // cancellation, ForEach throws OperationCanceledException, which leaves this method,
            // and the finally block still runs.
            await Task.Run(() =>
            {
                Parallel.ForEach(entries, new ParallelOptions
                {
                    MaxDegreeOfParallelism = bSlots,
                    CancellationToken = ct
                }, e =>
                {
                    // Per-file failures are swallowed, but their time stays in the worker total
                    // and the file still counts in ThumbnailsPerSec.
                    try { workerCache.GetThumb(e.Path, true, default(FileStamp)); }
                    catch { }
                });
            }, ct).ConfigureAwait(false);

            workerSw.Stop();

            // --- Assemble the snapshot ---
            var (megapixels, buckets, aspect) = AggregateDimensions(dims);
            var byExtensionStages = BuildByExtension(stage0ByExt, stage1ByExt, stage2ByExt);

            // Example: 5,000 entries scanned in 2,500 ms give 2,000.0 files per second. A scan
            // time of 0 yields 0.
            var folderSeconds = folderScanMs / 1000.0;
            var performance = new PerformanceBlock
            {
                FolderScan = new FolderScanPerf
                {
                    TotalMs = (long)folderScanMs,
                    FilesPerSec = Math.Round(folderSeconds > 0 ? entries.Count / folderSeconds : 0, 1),
                },
                Stage0 = ToStage(stage0Samples),
                Stage1Cold = ToStage(stage1Samples),
                Stage2Cold = ToStage(stage2Samples),
                Worker = new WorkerPerf
                {
                    GridLoadTotalMs = (long)workerSw.Elapsed.TotalMilliseconds,
                    ThumbnailsPerSec = Math.Round(
                        workerSw.Elapsed.TotalSeconds > 0 ? entries.Count / workerSw.Elapsed.TotalSeconds : 0, 1),
                    ASlots = Math.Max(1, systemInfo.ProcessorCount / 4),
                    BSlots = bSlots,
                },
                ByExtension = byExtensionStages.Count > 0 ? byExtensionStages : null,
            };

            // The final argument counts successful Stage 0 decodes, the same files whose bytes
            // feed the throughput figure.
            return new Result(performance, megapixels, buckets, aspect,
                              Math.Round(stage0ThroughputMBps, 1), stage0Samples.Count);
        }
        finally
        {
            // Delete errors are ignored, so a locked cache file cannot replace the returned result
            // or an exception already in flight.
            try { Directory.Delete(tempBase, recursive: true); } catch { }
        }
    }
}

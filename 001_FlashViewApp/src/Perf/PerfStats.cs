namespace FlashView.App.Perf;

/// <summary>
/// Percentile math for per-stage timing samples. Percentiles (not averages) are the
/// target metrics for the perf tracking scheme, so every rollup goes through here.
/// </summary>
internal static class PerfStats
{
    /// <summary>
    /// Nearest-rank percentiles of <paramref name="samples"/>, rounded to
    /// <paramref name="roundDigits"/>. An empty list yields all-zero percentiles.
    /// </summary>
    public static Percentiles FromSamples(IReadOnlyList<double> samples, int roundDigits = 2)
    {
        // Returns zeros rather than throwing, so a stage with no samples still rolls up.
        if (samples.Count == 0)
            return new Percentiles { P50 = 0, P95 = 0, Max = 0 };

        // Copies before sorting so the caller's list is left in its original order; the rank
        // lookup needs ascending order.
        var sorted = samples.ToList();
        sorted.Sort();
        return new Percentiles
        {
            P50 = Math.Round(Percentile(sorted, 0.5), roundDigits),
            P95 = Math.Round(Percentile(sorted, 0.95), roundDigits),
            Max = Math.Round(sorted[^1], roundDigits),
        };
    }

    /// <summary>
    /// Nearest-rank percentile of an ascending-sorted list: rank = ceil(fraction × N).
    /// </summary>
    public static double Percentile(IReadOnlyList<double> sortedSamples, double fraction)
    {
        if (sortedSamples.Count == 0) return 0;
        // Subtracting one turns the 1-based rank into an index. Example: N = 20, fraction 0.95
        // gives ceil(19) - 1 = 18, the 19th smallest value.
        int rank = (int)Math.Ceiling(fraction * sortedSamples.Count) - 1;
        // The clamp keeps fraction 0 (rank -1) or a fraction above 1 inside the list bounds.
        rank = Math.Clamp(rank, 0, sortedSamples.Count - 1);
        return sortedSamples[rank];
    }
}

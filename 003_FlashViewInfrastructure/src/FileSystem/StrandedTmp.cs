namespace FlashView.Infrastructure.FileSystem;

/// <summary>
/// Cleanup bookkeeping for swap-path sibling tmps (<c>file.ext.tmp</c> left behind when a swap fails).
/// </summary>
/// <remarks>
/// <para>
/// When a failed swap leaves the tmp behind and the target is gone, the tmp holds the only complete
/// copy. Before it is promoted, a <c>.complete</c> marker is written next to it, so that if the process
/// dies before the promotion, the next launch's <see cref="Recover"/> can still move the tmp into place.
/// </para>
/// <para>
/// Startup recovery promotes a tmp ONLY when the marker exists AND the target is still missing.
/// Without its marker the tmp is left alone.
/// </para>
/// </remarks>
public static class StrandedTmp
{
    /// <summary>Suffix of the swap-intent marker. The tmp name is <c>file.ext.tmp</c>
    /// (<see cref="For"/> appends <c>.tmp</c>), so the marker is <c>file.ext.tmp.complete</c>.</summary>
    public const string MarkerSuffix = ".complete";

    /// <summary>Path of FlashView's write tmp for <paramref name="path"/>.</summary>
    public static string For(string path) => path + ".tmp";

    /// <summary>Post-failure cleanup for the write of <paramref name="tmp"/> to <paramref name="path"/>.
    /// When a swap was in progress, the target existed beforehand and is now missing, the intent marker is
    /// written and true is returned: the caller must promote the tmp in place of the vanished target.
    /// Otherwise the tmp is deleted and false is returned. <paramref name="targetExisted"/> is snapshotted
    /// by the caller before the write started. A failure writing the marker is reported through
    /// <paramref name="markerError"/>.</summary>
    public static bool Cleanup(string tmp, string path, bool swapping, bool targetExisted,
                               out Exception? markerError)
    {
        markerError = null;
        // Without a tmp there is nothing to promote or delete.
        if (!File.Exists(tmp)) return false;
        // All three conditions are required. A write that created a new file (targetExisted false)
        // just drops its tmp.
        if (swapping && targetExisted && !File.Exists(path))
        {
            // Marker BEFORE the promotion: a crash in between leaves tmp + marker, and
            // startup's Recover moves the intact tmp into place.
            try
            {
                File.WriteAllBytes(tmp + MarkerSuffix, Array.Empty<byte>());
            }
            catch (Exception ex)
            {
                // True is still returned so the caller promotes. A crash before that leaves an
                // unmarked tmp, which Recover ignores.
                markerError = ex;  // crash-safety degrades, promotion proceeds
            }
            return true;
        }
        // A tmp that survives a failed delete has no marker, so Recover never promotes it.
        try { File.Delete(tmp); } catch { } // already gone — fine
        return false;
    }

    /// <summary>Startup recovery for one path: promote a surviving tmp iff its marker is present AND the
    /// target is missing; delete the marker once the on-disk state is settled. No-op without a
    /// marker.</summary>
    public static bool Recover(string path)
    {
        var tmp = For(path);
        var marker = tmp + MarkerSuffix;
        // The marker gates everything here, and a tmp on its own is left untouched.
        if (!File.Exists(marker)) return false;
        bool recovered = false;
        // A present target means the swap or promotion finished, so the tmp is not moved over it.
        if (!File.Exists(path) && File.Exists(tmp))
        {
            // A failed move propagates with the marker still in place, so the next launch tries
            // again.
            File.Move(tmp, path); // interrupted swap
            recovered = true;
        }
        try { File.Delete(marker); } catch { } // recovered in place, or a healthy pair's stale marker
        return recovered;
    }
}

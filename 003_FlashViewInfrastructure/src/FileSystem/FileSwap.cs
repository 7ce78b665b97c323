namespace FlashView.Infrastructure.FileSystem;

/// <summary>
/// Atomic publish primitives shared by every rewriter of an original file in place.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why a retry at all.</b> A reader holding the original without <c>FILE_SHARE_DELETE</c>, or an
/// AV scanner / indexer, can make <c>File.Replace</c> / <c>File.Move</c> fail with a sharing or
/// access-denied error for a short time.
/// </para>
/// <para>
/// <b>Backoff, not fixed delay.</b> Cost-bounded: ~775 ms worst case, paid only on an actual error.
/// </para>
/// </remarks>
public static class FileSwap
{
    // Backoffs between the 6 attempts (5 retries): 25+50+100+200+400 = 775ms worst case,
    // paid only on an actual error. A lock that outlasts the backoffs makes the swap throw.
    private static readonly int[] SwapBackoffMs = [25, 50, 100, 200, 400];

    /// <summary>Atomic publish of <paramref name="tmp"/> over <paramref name="path"/>, retrying transient file locks
    /// with backoff. Replaces <paramref name="path"/> when it exists, otherwise moves <paramref name="tmp"/>
    /// into place.</summary>
    public static void SwapIntoPlace(string tmp, string path)
    {
        // attempt indexes SwapBackoffMs. At attempt 5 the filter fails and the error propagates,
        // giving 6 tries in all.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // If the target disappears between this check and Replace, the resulting error is
                // not a transient lock, so it propagates.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
                return;
            }
            catch (Exception ex) when (attempt < SwapBackoffMs.Length && IsTransientLock(ex))
            {
                // A transient lock on the source or target; wait and try again.
                Thread.Sleep(SwapBackoffMs[attempt]);
            }
        }
    }

    /// <summary>Distinguishes a real scanner/AV lock from a genuine bug. Windows may report a sharing violation as
    /// <c>ERROR_ACCESS_DENIED</c> via <c>UnauthorizedAccessException</c> — a plain <c>IOException</c> gate would
    /// miss it. Other errors are not lock contention and fail fast.</summary>
    public static bool IsTransientLock(Exception ex)
    {
        // The low 16 bits of the HRESULT carry the Win32 code, e.g. 0x80070020 gives 32.
        var win32 = ex.HResult & 0xFFFF;
        if (ex is IOException)
            return win32 is 32 or 33               // ERROR_SHARING_VIOLATION | ERROR_LOCK_VIOLATION
                        or (>= 1175 and <= 1177);  // ERROR_UNABLE_TO_REMOVE_REPLACED | ERROR_UNABLE_TO_MOVE_REPLACEMENT(_2)
        // Code 5 counts only when it surfaces as UnauthorizedAccessException. An IOException
        // carrying 5 fails fast.
        return ex is UnauthorizedAccessException && win32 == 5; // ERROR_ACCESS_DENIED
    }
}

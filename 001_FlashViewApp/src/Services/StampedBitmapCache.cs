using System.Collections.Concurrent;
using System.Windows.Media.Imaging;

namespace FlashView.App.Services;

/// <summary>One row of the in-memory thumbnail cache: the decoded bitmap plus the exact
/// file (mtime, size) stamp it was decoded from, so a replaced or edited file can be
/// revalidated instead of serving its pre-change pixels.</summary>
internal sealed class StampedBitmapCache
{
    private readonly ConcurrentDictionary<string, BitmapSource> _map = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, FileStamp> _stamps = new(StringComparer.OrdinalIgnoreCase);
    // Incremented by Clear(). Pre-cache calls (the preloader) snapshot this before
    // decoding and pass it on TryAdd/Set, so a long folder-switch clear cannot be
    // repopulated with old-folder entries. Interactive Get/TryGetCached keep using
    // plain Set: a rotate/sort/filter generation bump must not strand an in-flight
    // navigation's decode.
    private int _generation;

    public int Count => _map.Count;
    public int Generation => Volatile.Read(ref _generation);

    public bool TryGet(string path, out BitmapSource bmp) => _map.TryGetValue(path, out bmp!);
    public bool ContainsKey(string path) => _map.ContainsKey(path);
    public bool TryGetStamp(string path, out FileStamp stamp) => _stamps.TryGetValue(path, out stamp);

    /// <summary>Caches the entry only if <paramref name="generation"/> still matches and
    /// the slot is free — never overwrites or resurrects an interactive Set/Remove.</summary>
    public bool TryAdd(string path, BitmapSource bmp, FileStamp stamp, int generation)
    {
        // A caller holding a generation snapshot from before Clear() is refused here, so entries
        // decoded for a cleared folder are dropped.
        if (generation != Generation)
            return false;
        // The bitmap slot decides ownership; if another writer already holds the path, its stamp
        // is left untouched too.
        if (!_map.TryAdd(path, bmp))
            return false;
        _stamps[path] = stamp;
        return true;
    }

    /// <summary>Caches unconditionally, aborting only on generation mismatch.</summary>
    public bool Set(string path, BitmapSource bmp, FileStamp stamp, int generation)
    {
        if (generation != Generation)
            return false;
        _map[path] = bmp;
        _stamps[path] = stamp;
        return true;
    }

    public void Remove(string path)
    {
        // The two maps are updated separately, so a reader between these removals can see a stamp
        // with no bitmap.
        _map.TryRemove(path, out _);
        _stamps.TryRemove(path, out _);
    }

    /// <summary>
    /// Compare-and-swap: the stamp moves to post only if it still equals pre, so a concurrent Set
    /// or Remove wins over this refresh.
    /// </summary>
    public void TryUpdateStamp(string path, FileStamp pre, FileStamp post) => _stamps.TryUpdate(path, post, pre);

    public void Clear()
    {
        // The bump comes before the maps are emptied, so a TryAdd or Set that checks after it
        // fails instead of refilling the cleared cache.
        Interlocked.Increment(ref _generation);
        _map.Clear();
        _stamps.Clear();
    }

    public KeyValuePair<string, BitmapSource>[] Snapshot() => _map.ToArray();
    public IEnumerable<KeyValuePair<string, BitmapSource>> Entries => _map;
}

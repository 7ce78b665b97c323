namespace FlashView.App.Services;

/// <summary>
/// What the grid's thumbnail loader reads and writes outside memory: the disk cache
/// (<see cref="ThumbCache"/>) and, while EXIF is enabled in the settings, the EXIF catalogue
/// (<see cref="ExifStore"/>) that the warm-up keeps in line with the files.
/// </summary>
internal sealed class ThumbnailBackend
{
    private readonly ThumbCache _cache;
    private readonly ExifStore _exifStore;
    private readonly AppSettings _settings;

    public ThumbnailBackend(ThumbCache cache, ExifStore exifStore, AppSettings settings)
    {
        _cache = cache;
        _exifStore = exifStore;
        _settings = settings;
        // EXIF seen by a thumb decode or a catalogue touch lands in the store; the gate keeps only
        // files the store does not hold at their current mtime.
        cache.OnSaved += exifStore.Set;
        cache.ExifKeepGate = (pathFull, _, mtimeTicks) => !exifStore.IsKnown(pathFull, mtimeTicks);
        cache.PersistExif = settings.ExifEnabled;
    }

    public int GetThumbEdge() => _cache.Edge;

    public ThumbCacheResult LoadThumb(string path, bool fallback, FileStamp stamp) => _cache.GetThumb(path, fallback, stamp);

    public bool IsOnDisk(string path, FileStamp stamp) => _cache.Has(path, stamp);

    public bool IsCatalogActive() => _settings.ExifEnabled;

    public bool IsCatalogStale(string folder, string file, long mtimeTicks) => !_exifStore.IsKnown(folder, file, mtimeTicks);

    public void TouchCatalog(string path, string folder, string file, long mtimeTicks) =>
        _cache.TryExtractExifForObservers(path, Path.GetFullPath(path), Path.GetExtension(path), mtimeTicks);
}

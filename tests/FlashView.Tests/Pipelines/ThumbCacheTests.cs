/*
 * Checks how ThumbCache finds thumbnails on disk. PutThumb writes a thumb file under the same key
 * layout the cache uses, derived from the source's lower-cased full path, modification ticks,
 * length and edge size. The tests then change the edge, the source file or the known stamp and
 * watch lookups hit or miss. Remove must clear the thumbs for every supported edge.
 */
using FlashView.App.Services;

namespace FlashView.Tests.Pipelines;

public sealed class ThumbCacheTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-thumbs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // A thumb file as the cache lays it out: thumbs/<2 hex>/<sha1(path|mtime|size|edge)>_<W>x<H>.jpg.
    private string PutThumb(string source, int edge)
    {
        var info = new FileInfo(source);
        // Any change to the file's time or size, or a different edge, yields a different key and
        // therefore a miss.
        string key = Hashing.Sha1Hex($"{info.FullName.ToLowerInvariant()}|{info.LastWriteTimeUtc.Ticks}|{info.Length}|{edge}");
        // The first two hex characters of the key name the shard folder.
        string shard = Path.Combine(_dir, "thumbs", key[..2]);
        Directory.CreateDirectory(shard);
        // The 40x30 size in the name only has to match the <W>x<H> shape; the file's content is a
        // single byte.
        string file = Path.Combine(shard, $"{key}_40x30.jpg");
        File.WriteAllBytes(file, [1]);
        return file;
    }

    private string Source(string name)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    [Fact]
    public void A_thumb_is_found_by_path_stamp_and_edge_and_a_changed_file_misses()
    {
        string a = Source("a.jpg");
        PutThumb(a, 480);
        // This name lacks the <key>_<W>x<H> pattern, so the constructor below deletes it.
        string legacy = Path.Combine(_dir, "thumbs", "legacy.jpg");
        File.WriteAllBytes(legacy, [1]);
        var cache = new ThumbCache(_dir, 480);

        Assert.True(cache.Has(a));
        Assert.False(File.Exists(legacy)); // files without the <key>_<W>x<H> name are purged once
        // The edge is part of the key, so a thumb made at 480 is not found at 320.
        cache.SetEdge(320);
        Assert.False(cache.Has(a));
        cache.SetEdge(480);

        FileStamp before = FileStamp.Read(a);
        // Appending changes the length (and usually the time), so the fresh stat gives another
        // key.
        File.AppendAllText(a, "x");
        Assert.False(cache.Has(a));
        Assert.True(cache.Has(a, before)); // a caller's known stamp is taken as given, without a stat

        PutThumb(a, 480);
        var fresh = new ThumbCache(_dir, 480);
        // Records the source's current stamp as the app's own write before the outside edit below.
        fresh.NoteOwnWrite(a);
        File.AppendAllText(a, "y"); // another program edits the file after the app's own write
        Assert.False(fresh.Has(a));
    }

    [Fact]
    public void Remove_clears_every_edge_of_the_current_version()
    {
        string a = Source("a.jpg");
        // One thumb per supported edge, all for the same unchanged source.
        string[] files = [.. AppSettings.SupportedThumbEdges.Select(e => PutThumb(a, e))];
        var cache = new ThumbCache(_dir, 480);
        Assert.True(cache.Has(a));

        cache.Remove(a);

        Assert.All(files, f => Assert.False(File.Exists(f)));
        foreach (int edge in AppSettings.SupportedThumbEdges)
        {
            cache.SetEdge(edge);
            Assert.False(cache.Has(a));
        }
    }
}

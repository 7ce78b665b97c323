using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Editing;

namespace FlashView.Infrastructure.FileSystem;

/// <summary>
/// Adapter von <see cref="IFolderScanner"/> auf die <see cref="IIncrementalScanner"/>-Schicht:
/// emittiert pro gefundener Datei sofort, in Scan-Reihenfolge, ohne Re-Sort. Das eigentliche
/// Scannen bleibt in der Adaptee-Implementierung — hier wird nur das
/// Ergebnis pull-getrieben durchgereicht. <see cref="IScanSession.PrioritizeFolder"/> ist
/// bewusst ein No-op (auch bei rekursivem Scan).
/// </summary>
public sealed class IncrementalScannerAdapter : IIncrementalScanner
{
    private readonly IFolderScanner _inner;

    public IncrementalScannerAdapter(IFolderScanner inner) => _inner = inner;

    /// <summary>
    /// No scanning happens here; it starts only when the session is enumerated, and each
    /// enumeration scans again.
    /// </summary>
    public IScanSession Scan(string rootPath, bool recursive) => new Session(_inner, rootPath, recursive);

    private sealed class Session : IScanSession
    {
        private readonly IFolderScanner _inner;
        private readonly string _root;
        private readonly bool _recursive;
        private Dictionary<string, RenderRef> _renders = new(StringComparer.OrdinalIgnoreCase);

        public Session(IFolderScanner inner, string root, bool recursive)
        {
            _inner = inner;
            _root = root;
            _recursive = recursive;
        }

        public void PrioritizeFolder(string folderPath)
        {
            // bewusst No-op — siehe Klassen-Doku.
        }

        /// <summary>
        /// Sources of the last enumeration whose <c>{base}_edit.jpg</c> render and <c>.fvedit</c>
        /// recipe both exist; read it once the enumeration has ended.
        /// </summary>
        public IReadOnlyDictionary<string, RenderRef> RendersBySource => _renders;

        public async IAsyncEnumerable<ScanItem> ReadAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
        {
            // Zuerst der Wurzelordner, danach jede Datei in Scan-Reihenfolge.
            yield return new ScanItem(ScanItemKind.FoldersDiscovered, null, _root);
            // Each file is forwarded as soon as the inner scanner yields it; cancellation reaches
            // the inner scan through the same token. Renders at the default name and PSD bakes wait
            // for the end of the scan: a render bound to a listed source with a recipe stands in
            // for it (RendersBySource), and a bake beside a listed PSD is that PSD's picture;
            // neither is listed itself.
            var held = new Dictionary<string, ImageEntry>(StringComparer.OrdinalIgnoreCase);
            var sources = new List<ImageEntry>();
            await foreach (var e in _inner.ScanAsync(_root, _recursive, ct).ConfigureAwait(false))
            {
                if (e.FileName.Equals(EditCopyNaming.DefaultTargetName(e.FileName), StringComparison.OrdinalIgnoreCase)
                    || ExternalEditNaming.IsBakeCandidate(e.FileName))
                {
                    held[e.Path] = e;
                    continue;
                }
                sources.Add(e);
                yield return new ScanItem(ScanItemKind.File, e);
            }
            var bound = new Dictionary<string, RenderRef>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sources)
                if (held.TryGetValue(Path.Combine(s.FolderPath, EditCopyNaming.DefaultTargetName(s.FileName)), out var r)
                    && File.Exists(EditCopyNaming.RecipePath(s.Path)))
                    bound[s.Path] = new RenderRef(r.Path, r.ModifiedUtc, r.FileSizeBytes);
            _renders = bound;
            foreach (var b in bound.Values) held.Remove(b.Path);
            var psds = sources.Where(e => ExternalEditNaming.IsPsd(e.FileName)).Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var r in held.Values)
                if (!ExternalEditNaming.IsClaimedBake(r.Path, psds)) yield return new ScanItem(ScanItemKind.File, r);
        }
    }
}

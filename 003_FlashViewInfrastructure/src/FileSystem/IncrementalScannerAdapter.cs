using FlashView.Core.Abstractions;
using FlashView.Core.Domain;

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

        public async IAsyncEnumerable<ScanItem> ReadAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
        {
            // Zuerst der Wurzelordner, danach jede Datei in Scan-Reihenfolge.
            yield return new ScanItem(ScanItemKind.FoldersDiscovered, null, _root);
            // Each file is forwarded as soon as the inner scanner yields it; cancellation reaches
            // the inner scan through the same token.
            await foreach (var e in _inner.ScanAsync(_root, _recursive, ct).ConfigureAwait(false))
                yield return new ScanItem(ScanItemKind.File, e);
        }
    }
}

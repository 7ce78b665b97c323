/*
 * Search hit whose kind, path, display name and relative path are fixed at construction; only the
 * highlight flag changes, set through the base class's Set for binding.
 */
namespace FlashView.App.ViewModels;

public sealed class SearchResult : ViewModelBase
{
    private bool _isHighlighted;

    public SearchResultKind Kind { get; }
    public string Path { get; }
    public string DisplayName { get; }
    public string RelativePath { get; }

    public SearchResult(SearchResultKind kind, string path, string displayName, string relativePath)
    {
        Kind = kind;
        Path = path;
        DisplayName = displayName;
        RelativePath = relativePath;
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set => Set(ref _isHighlighted, value, nameof(IsHighlighted));
    }
}

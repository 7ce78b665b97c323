using FlashView.App.Services;
using FlashView.Core.Domain;

namespace FlashView.App.ViewModels;

/// <summary>What a slideshow tick sees: the navigable set, the marked set, where the current item is, the timing
/// settings, and focus + navigation hooks on the host VM.</summary>
public interface ISlideshowHost
{
    /// <summary>
    /// The navigable set; NavCurrentIndex and NavigateToFilteredIndex both index into this list.
    /// </summary>
    IReadOnlyList<ImageEntry> Filtered { get; }
    IReadOnlySet<string> SelectedPaths { get; }
    int NavCurrentIndex { get; }
    bool IsGridMode { get; set; }                  // a tick drops out of grid mode
    void RequestFocus();
    void NavigateToFilteredIndex(int filteredIndex);
    /// <summary>
    /// Lets a tick be skipped while a navigation is still in progress rather than queued.
    /// </summary>
    bool IsNavBusy();
    AppSettings Settings { get; }
}

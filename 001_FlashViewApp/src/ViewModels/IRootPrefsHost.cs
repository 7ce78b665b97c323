using FlashView.App.Services;
using FlashView.Core.Domain;

namespace FlashView.App.ViewModels;

/// <summary>Implemented by sub-VMs that own their own user-visible state worth persisting per-root
/// (filter, sort, rating-mode, stack-expansion). Lets <see cref="MainWindowViewModel"/> treat the
/// per-root save/restore as a list of these rather than scattering one branch per VM.</summary>
public interface IRootPrefsHost
{
    /// <summary>Key under <c>AppSettings.RootPrefs</c>. Conventionally one of
    /// <c>DatabaseFolders.Normalize</c>'s normalized folder paths, or
    /// <c>MainWindowViewModel.SearchRootKey</c> for the filter-results grid.</summary>
    string Key { get; }
    /// <summary>
    /// A null argument means there are no saved preferences for this key yet.
    /// </summary>
    void ApplyPrefs(RootPrefs? prefs);
    /// <summary>
    /// Returns the current state to store under Key; null means nothing to persist.
    /// </summary>
    RootPrefs? CaptureCurrent();
}

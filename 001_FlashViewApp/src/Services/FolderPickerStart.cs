using System.IO;
using System.Windows;

namespace FlashView.App.Services;

/// <summary>
/// Folder picker that starts in the current folder when it still exists and opens at most once per owner window.
/// </summary>
internal static class FolderPickerStart
{
    /// <summary>
    /// Keyed by owner and touched only on the UI thread, so separate windows may each show one
    /// picker.
    /// </summary>
    private static readonly HashSet<Window> Busy = [];   // a re-click while the dialog is up must not open a second one

    /// <summary>Disables the trigger while the dialog is up; returns null when cancelled, when the owner closed
    /// meanwhile, or when a picker is already open for <paramref name="owner"/>.</summary>
    public static async Task<string?> PickAsync(Window owner, object? sender, string? current, string title)
    {
        // A second call for the same owner returns null at once and leaves the trigger untouched.
        if (!Busy.Add(owner)) return null;
        var trigger = sender as UIElement;
        if (trigger != null) trigger.IsEnabled = false;
        try
        {
            var start = await SafeInitialDirAsync(current);   // a network drive can take a while to answer
            if (!owner.IsVisible) return null;              // closed during the await — the dialog would sit parentless
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = title,
                InitialDirectory = start,
            };
            // ShowDialog returns null or false on cancel; both map to null.
            return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
        }
        finally
        {
            // Runs on every exit, including the early owner-closed return, so the trigger never
            // stays disabled.
            if (trigger != null) trigger.IsEnabled = true;
            Busy.Remove(owner);
        }
    }

    public static async Task<string> SafeInitialDirAsync(string? path)
    {
        // Empty string lets the dialog choose its own default folder.
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return await Task.Run(() => Directory.Exists(path) ? path : ""); }   // a dead network share can take seconds to answer
        catch { return ""; }                                                       // a drive can vanish mid-probe
    }
}

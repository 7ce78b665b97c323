namespace FlashView.App.ViewModels;

/// <summary>Mode for the filename substring filter — off, only filenames containing a term, or hide them.</summary>
public enum NameFilterMode
{
    /// <summary>
    /// Off turns the substring filter off, so the term is not applied.
    /// </summary>
    Off,
    Include,
    Exclude,
}

namespace FlashView.App.ViewModels;

/// <summary>How the rating filter combines with rating sort: at least / exactly / at most the chosen value.</summary>
public enum RatingMode
{
    /// <summary>
    /// Sets whether the rating filter keeps values at least, exactly or at most the chosen rating.
    /// </summary>
    AtLeast,
    Exact,
    AtMost,
}

/// <summary>Tri-state filter toggle used for RAW images: show / hide / show only.</summary>
public enum RawFilterMode
{
    Show,
    Hide,
    Only,
}

namespace FlashView.App.ViewModels;

/// <summary>Tri-state filter toggle for rejected (flagged x) images: show / only rejected / hide rejected.</summary>
public enum RejectFilterMode
{
    /// <summary>
    /// Off shows every image, including rejected ones.
    /// </summary>
    Off,
    Only,
    Hide,
}

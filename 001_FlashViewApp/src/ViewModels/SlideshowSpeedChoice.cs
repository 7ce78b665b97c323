/*
 * Pairs a slideshow interval in seconds with its display text.
 */
namespace FlashView.App.ViewModels;

public sealed record SlideshowSpeedChoice(int Seconds, string Label)
{
    /// <summary>
    /// Any display that calls ToString shows the label, not the record's fields.
    /// </summary>
    public override string ToString() => Label;
}

/*
 * Chooses the localized missing-codec label, tooltip or status text for a file extension, checking
 * for WebP first and then AVIF.
 */
using static FlashView.Core.Navigation.SupportedFormats;

namespace FlashView.App.Localization;

// Picks the missing-codec strings by file extension.
public static class CodecHint
{
    /// <summary>
    /// An extension that is neither WebP nor AVIF, including an unknown one, gets the generic text;
    /// Tooltip and Status branch the same way.
    /// </summary>
    public static string Label(string ext) => IsWebP(ext) ? L.S.Grid_CodecMissingWebP_Label
                                            : IsAvif(ext) ? L.S.Grid_CodecMissingAvif_Label
                                            : L.S.Grid_CodecMissing_Label;

    public static string Tooltip(string ext) => IsWebP(ext) ? L.S.Grid_CodecMissingWebP_Tooltip
                                              : IsAvif(ext) ? L.S.Grid_CodecMissingAvif_Tooltip
                                              : L.S.Grid_CodecMissing_Tooltip;

    public static string Status(string ext) => IsWebP(ext) ? L.S.Status_CodecMissingWebP
                                             : IsAvif(ext) ? L.S.Status_CodecMissingAvif
                                             : L.S.Status_CodecMissing;
}

using System.Globalization;

namespace FlashView.App.Localization;

/// <summary>
/// The strings of the UI language, picked once from the UI culture's two-letter code; a language
/// without its own class gets English.
/// </summary>
public static class L
{
    public static IStrings S { get; } = For(CultureInfo.CurrentUICulture);

    internal static IStrings For(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
    {
        "de" => new StringsDe(),
        "ru" => new StringsRu(),
        _ => new StringsEn(),
    };
}

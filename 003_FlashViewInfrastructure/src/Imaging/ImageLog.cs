namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Optionaler Diagnose-Hook der Bild-Ebene. Die Anbindung an ein Log geschieht
/// von außen per Delegat; ohne Anbindung wird nichts protokolliert.
/// </summary>
public static class ImageLog
{
    /// <summary>
    /// Callers must null-check before invoking; assigning replaces any earlier hook.
    /// </summary>
    public static Action<string>? Info = null;
}

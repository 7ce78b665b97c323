/*
 * Lists the two ways color labels can be written: Lightroom-localized or universal English.
 */
namespace FlashView.App.Services;

public enum ColorLabelFormat
{
    LightroomLocalized,
    UniversalEnglish,
}

/*
 * An immutable pair of banner text and an urgent flag, compared by value.
 */
namespace FlashView.App.Services.License;

internal readonly record struct StatusBanner(string Text, bool Urgent);

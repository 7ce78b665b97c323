using System.Reflection;
using System.Windows.Markup;

namespace FlashView.App.Localization;

/// <summary>XAML text markup. Use inline for runtime UI text:
/// <c>Text="{l:T BackToSingle}"</c>. The key is a string (not a type-safe <c>nameof</c>) — a
/// misspelled key resolves to a visible <c>[[Key]]</c> instead of failing silently; an empty key
/// resolves to <c>[[?]]</c>. The property is read once, when the extension provides its value.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension {
    [ConstructorArgument("key")] public string Key { get; set; } = "";
    public TExtension() { }

    public TExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider) {
        if (string.IsNullOrEmpty(Key)) {
            return "[[?]]";
        }
        // Lookup is by exact, case-sensitive public property name on IStrings, so a key must match
        // the property spelling.
        var prop = typeof(IStrings).GetProperty(Key);
        if (prop is null) {
            return "[[" + Key + "]]";
        }
        // A property that returns null also falls back to the visible [[Key]] marker.
        return (string?)prop.GetValue(L.S) ?? "[[" + Key + "]]";
    }
}

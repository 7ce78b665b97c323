using System.Windows;
using System.Windows.Data;

namespace FlashView.App.Converters;

/// <summary>True renders fully opaque; anything else is dimmed to 0.65.</summary>
public sealed class LastToOpacityConverter : IValueConverter {
    /// <summary>
    /// Only a boxed true counts; null and non-bool values are dimmed.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? 1.0 : 0.65;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/*
 * Maps a bool flag to text styling for bindings: true gives semi-bold and collapses the element,
 * and any other value, null included, gives normal weight and keeps it visible.
 */
using System.Windows;
using System.Windows.Data;

namespace FlashView.App.Converters;

public sealed class LastToWeightConverter : IValueConverter {
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? FontWeights.SemiBold : FontWeights.Normal;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// Inverted sense: true returns Collapsed, so the element also gives up its layout space.
/// </summary>
public sealed class LastToSepVisConverter : IValueConverter {
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
}

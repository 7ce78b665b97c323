using System.Collections.Concurrent;
using System.Windows.Data;
using System.Windows.Media;
using FlashView.App.Services;

namespace FlashView.App.Converters;

/// <summary>Resolves a label NAME string ("Red"/"Yellow"/"Green"/"Blue"/"Purple") to a frozen
/// SolidColorBrush; unknown/empty label returns null → TargetNullValue draws nothing.
/// Brushes are cached per color and alpha. Any <see cref="Alpha"/> other than 255 also gets the
/// color passed through <see cref="Saturate"/>.</summary>
public sealed class ColorLabelToBrushConverter : IValueConverter {
    private static readonly ConcurrentDictionary<int, SolidColorBrush> Cache = new();

    public byte Alpha { get; set; } = 255;

    /// <summary>Decoration mode — see <see cref="GridDecoration"/>. When the mode is not active,
    /// the converter returns null and no dot is drawn.</summary>
    public GridDecoration Decoration { get; set; }

    internal static System.Windows.Media.SolidColorBrush? Resolve(string? label, byte alpha) {
        var baseColor = BaseColor(label);
        if (baseColor is not { } color) return null;
        if (alpha != 255) color = Saturate(color);
        // Packs RGB and alpha into one int, so each saturated and plain variant gets its own
        // cached brush.
        int key = (color.R << 24) | (color.G << 16) | (color.B << 8) | alpha;
        // The factory may run more than once under contention; any result is an equivalent frozen
        // brush.
        return Cache.GetOrAdd(key, _ => {
            var b = new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, color.R, color.G, color.B));
            // Frozen brushes can be shared across bindings and threads from the static cache.
            b.Freeze();
            return b;
        });
    }

    internal static System.Windows.Media.Color? BaseColor(string? label) => label switch {
        "Red" => System.Windows.Media.Color.FromRgb(0xD0, 0x4A, 0x4A),
        "Yellow" => System.Windows.Media.Color.FromRgb(0xE0, 0xC0, 0x40),
        "Green" => System.Windows.Media.Color.FromRgb(0x55, 0xB6, 0x5A),
        "Blue" => System.Windows.Media.Color.FromRgb(0x4A, 0x7F, 0xD0),
        "Purple" => System.Windows.Media.Color.FromRgb(0xA8, 0x5E, 0xCF),
        _ => null,
    };

    /// <summary>Stretches the channel range linearly so the smallest channel drops to 0 while the
    /// largest keeps its value (v' = (v − min)·max / (max − min)). Channel order and hue are kept.
    /// Pure function of RGB only.</summary>
    internal static System.Windows.Media.Color Saturate(System.Windows.Media.Color c) {
        int max = Math.Max(c.R, Math.Max(c.G, c.B));
        int min = Math.Min(c.R, Math.Min(c.G, c.B));
        // Grey has span 0, so returning early avoids division by zero.
        if (max == min) return c; // achromatic — no driving channel to lift
        int span = max - min;
        // For example, Red D0,4A,4A: max 208, min 74, span 134, gives 208,0,0.
        byte Lift(byte v) => (byte)((v - min) * max / span);
        return System.Windows.Media.Color.FromRgb(Lift(c.R), Lift(c.G), Lift(c.B));
    }

    public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => GridDecorationMode.IsActive(Decoration) ? Resolve(value as string, Alpha) : null;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Hosts a sharpening pixel shader as a WPF effect with one input sampler at index 0 and three
 * double constants at registers 0, 1 and 2. Both amount properties default to 0, and the aspect
 * ratio defaults to 1.5.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FlashView.App.Effects;

/// <summary>ShaderEffect binding for the unsharp-mask pixel shader (<c>Effects/UsmShader.ps</c>).
/// Attach to the image element's Effect property.</summary>
public sealed class UsmEffect : ShaderEffect {
    private static readonly PixelShader Shader = new() { UriSource = new Uri("pack://application:,,,/FlashView;component/Effects/UsmShader.ps") };

    /// <summary>
    /// The shared static PixelShader is assigned first; the UpdateShaderValue calls then push the
    /// defaults to the registers, because change callbacks fire only on later sets.
    /// </summary>
    public UsmEffect() {
        PixelShader = Shader;
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(SharpenAmtProperty);
        UpdateShaderValue(StructAmtProperty);
        UpdateShaderValue(AspectWHProperty);
    }

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(UsmEffect), 0);
    public Brush? Input {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    public static readonly DependencyProperty SharpenAmtProperty =
        DependencyProperty.Register(nameof(SharpenAmt), typeof(double), typeof(UsmEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));
    public double SharpenAmt { get => (double)GetValue(SharpenAmtProperty); set => SetValue(SharpenAmtProperty, value); }

    public static readonly DependencyProperty StructAmtProperty =
        DependencyProperty.Register(nameof(StructAmt), typeof(double), typeof(UsmEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(1)));
    public double StructAmt { get => (double)GetValue(StructAmtProperty); set => SetValue(StructAmtProperty, value); }

    /// <summary>
    /// 1.5 corresponds to a 3:2 width-to-height ratio; nothing in this class derives it from the
    /// input, so it changes only when the property is set.
    /// </summary>
    public static readonly DependencyProperty AspectWHProperty =
        DependencyProperty.Register(nameof(AspectWH), typeof(double), typeof(UsmEffect),
            new UIPropertyMetadata(1.5, PixelShaderConstantCallback(2)));
    public double AspectWH { get => (double)GetValue(AspectWHProperty); set => SetValue(AspectWHProperty, value); }
}

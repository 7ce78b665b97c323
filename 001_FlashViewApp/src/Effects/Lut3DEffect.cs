/*
 * Wraps a compiled pixel shader as a WPF effect that colour-grades its input through a 3D lookup
 * table held in a second sampler. Each dependency property forwards its value to one shader
 * register: two samplers at indices 0 and 1, and seven doubles at constant registers 0 through 6.
 * The float defaults describe a 33-point cube packed by LutTexturePacker, so LutSize, TexWidth,
 * TexHeight and GridCols have to change together with LutTexture when a cube of another size is
 * used.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FlashView.App.Effects;

/// <summary>Applies a 3D LUT as a GPU pixel-shader effect. Bind it to the image Canvas's Effect
/// and set <see cref="LutTexture"/> to a <see cref="LutTexturePacker"/> output. The shader is
/// loaded from <c>Effects/LutShader.ps</c>.</summary>
public sealed class Lut3DEffect : ShaderEffect {
    /// <summary>
    /// One PixelShader is loaded from the pack URI and shared by every effect instance; the
    /// constructor only assigns it.
    /// </summary>
    private static readonly PixelShader Shader = new() { UriSource = new Uri("pack://application:,,,/FlashView;component/Effects/LutShader.ps") };

    public Lut3DEffect() {
        PixelShader = Shader;
        // UpdateShaderValue pushes each property's current value, here its default, to the shader,
        // since change callbacks do not fire for defaults; a property left out of this list would
        // not reach the shader until it is first set.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(LutTextureProperty);
        UpdateShaderValue(StrengthProperty);
        UpdateShaderValue(LutSizeProperty);
        UpdateShaderValue(DitherAmpProperty);
        UpdateShaderValue(TexWidthProperty);
        UpdateShaderValue(TexHeightProperty);
        UpdateShaderValue(GridColsProperty);
        UpdateShaderValue(VignetteProperty);
    }

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(Lut3DEffect), 0);
    public Brush? Input {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    /// <summary>
    /// Nearest-neighbour sampling returns exact texel values, so filtering never mixes neighbouring
    /// texels, including those across the edges of tiles holding adjacent blue slices.
    /// </summary>
    public static readonly DependencyProperty LutTextureProperty =
        RegisterPixelShaderSamplerProperty("LutTexture", typeof(Lut3DEffect), 1, SamplingMode.NearestNeighbor);
    public Brush? LutTexture {
        get => (Brush?)GetValue(LutTextureProperty);
        set => SetValue(LutTextureProperty, value);
    }

    public static readonly DependencyProperty StrengthProperty =
        DependencyProperty.Register(nameof(Strength), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(0)));
    public double Strength { get => (double)GetValue(StrengthProperty); set => SetValue(StrengthProperty, value); }

    public static readonly DependencyProperty LutSizeProperty =
        DependencyProperty.Register(nameof(LutSize), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(33.0, PixelShaderConstantCallback(1)));
    public double LutSize { get => (double)GetValue(LutSizeProperty); set => SetValue(LutSizeProperty, value); }

    public static readonly DependencyProperty DitherAmpProperty =
        DependencyProperty.Register(nameof(DitherAmp), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));
    public double DitherAmp { get => (double)GetValue(DitherAmpProperty); set => SetValue(DitherAmpProperty, value); }

    /// <summary>
    /// 198 = 6 tiles x 33 texels: LutTexturePacker gives GridColumns(33) = ceil(5.74) = 6 columns
    /// and ceil(33 / 6) = 6 rows, so the default texture is square.
    /// </summary>
    public static readonly DependencyProperty TexWidthProperty =
        DependencyProperty.Register(nameof(TexWidth), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(198.0, PixelShaderConstantCallback(3)));
    public double TexWidth { get => (double)GetValue(TexWidthProperty); set => SetValue(TexWidthProperty, value); }

    public static readonly DependencyProperty TexHeightProperty =
        DependencyProperty.Register(nameof(TexHeight), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(198.0, PixelShaderConstantCallback(4)));
    public double TexHeight { get => (double)GetValue(TexHeightProperty); set => SetValue(TexHeightProperty, value); }

    /// <summary>
    /// Default 6 equals LutTexturePacker.GridColumns(33), the tile count per row of the packed
    /// texture.
    /// </summary>
    public static readonly DependencyProperty GridColsProperty =
        DependencyProperty.Register(nameof(GridCols), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(6.0, PixelShaderConstantCallback(5)));
    public double GridCols { get => (double)GetValue(GridColsProperty); set => SetValue(GridColsProperty, value); }

    public static readonly DependencyProperty VignetteProperty =
        DependencyProperty.Register(nameof(Vignette), typeof(double), typeof(Lut3DEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(6)));
    public double Vignette { get => (double)GetValue(VignetteProperty); set => SetValue(VignetteProperty, value); }
}

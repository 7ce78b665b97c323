/*
 * Draws a histogram from a HistogramData value. OnRender first stretches a 256-by-128 bitmap of
 * per-bin red, green and blue bars across the whole control. It then strokes a smoothed luminance
 * polyline over the bars. Both layers are rebuilt from Data on every render, and the property
 * metadata re-renders the control whenever Data is set. Nothing is drawn while the control has no
 * size or Data is null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.Core.Imaging;

namespace FlashView.App.Controls;

/// <summary>
/// 三路直方图：背景是红/绿/蓝三个通道的实体柱，按通道颜色相加叠色；
/// 前景是一条白色亮度曲线。背景色块为 256×128 的 WriteableBitmap，
/// OnRender 里只 DrawImage 一次并缩放到控件尺寸。曲线用 StreamGeometry 一次性 polyline。
/// </summary>
internal sealed class HistogramView : FrameworkElement
{
    private const int BodyHeight = 128;

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(HistogramData), typeof(HistogramView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public HistogramData? Data
    {
        get => (HistogramData?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    // 冻结的画笔常量。
    private static readonly Pen LumaHalo = FrozenPen(Color.FromArgb(0xCC, 0x00, 0x00, 0x00), 3.0);
    private static readonly Pen LumaLine = FrozenPen(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 1.4);

    // 每个通道在柱高范围内对像素贡献的颜色分量，重叠处相加后截断到 255。
    private static readonly (int, int, int) RContrib = (60, 55, 200);
    private static readonly (int, int, int) GContrib = (75, 180, 60);
    private static readonly (int, int, int) BContrib = (205, 95, 65);

    public HistogramView()
    {
        // Linear scaling keeps the 256-column bitmap smooth when it is stretched to the control's
        // size.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
    }

    private static Pen FrozenPen(Color c, double thickness)
    {
        var brush = new SolidColorBrush(c); brush.Freeze();
        var p = new Pen(brush, thickness) { LineJoin = PenLineJoin.Round };
        p.Freeze(); return p;
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        var d = Data;
        if (d is null) return;

        // A null body (no RGB counts) skips only the bars; the luminance line is still drawn.
        if (BuildAdditiveBody(d) is { } body)
            dc.DrawImage(body, new Rect(0, 0, w, h));

        DrawLumaLine(dc, d, w, h);
    }

    /// <summary>
    /// 生成 256×128 的背景色块。每列（灰度 bin）按红、绿、蓝各自的柱高
    /// 累加对应颜色，柱外保持全透明。
    /// </summary>
    private static WriteableBitmap? BuildAdditiveBody(HistogramData d)
    {
        // Returning null here also avoids dividing by zero in the height scaling below.
        if (d.MaxRgb <= 0) return null;
        const int stride = 256 * 4;
        var px = new byte[stride * BodyHeight];     // 全透明底
        for (int bx = 0; bx < 256; bx++)
        {
            // 三个通道共用 MaxRgb 归一化到 BodyHeight。
            int rh = (int)((long)d.R[bx] * BodyHeight / d.MaxRgb);
            int gh = (int)((long)d.G[bx] * BodyHeight / d.MaxRgb);
            int bh = (int)((long)d.B[bx] * BodyHeight / d.MaxRgb);
            for (int y = 0; y < BodyHeight; y++)
            {
                // Row 0 is the top, so yUp runs from 128 down to 1. A bar of height 64 fills rows
                // 64 to 127, and a height of 0 fills nothing.
                int yUp = BodyHeight - y;
                int cb = 0, cg = 0, cr = 0;
                // Contributions are summed in B, G, R order to match Bgra32. Where all three bars
                // overlap, each sum passes 255 and is clamped (for example 200 + 60 + 65 = 325
                // red), giving white.
                if (yUp <= rh) { cb += RContrib.Item1; cg += RContrib.Item2; cr += RContrib.Item3; }
                if (yUp <= gh) { cb += GContrib.Item1; cg += GContrib.Item2; cr += GContrib.Item3; }
                if (yUp <= bh) { cb += BContrib.Item1; cg += BContrib.Item2; cr += BContrib.Item3; }
                // Pixels outside every bar keep the array's zero value, which is fully
                // transparent.
                if ((cb | cg | cr) == 0) continue;
                int o = y * stride + bx * 4;
                px[o]     = (byte)Math.Min(cb, 255);
                px[o + 1] = (byte)Math.Min(cg, 255);
                px[o + 2] = (byte)Math.Min(cr, 255);
                px[o + 3] = 255;
            }
        }
        var wb = new WriteableBitmap(256, BodyHeight, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, 256, BodyHeight), px, stride, 0);
        wb.Freeze();
        return wb;
    }

    private static void DrawLumaLine(DrawingContext dc, HistogramData d, double w, double h)
    {
        if (d.MaxLuma <= 0) return;
        var levels = Smooth(d.Luma);
        double max = 0;
        foreach (double v in levels) if (v > max) max = v;
        // The curve is scaled by the maximum of the smoothed values, not by MaxLuma, so its
        // highest point touches the top edge.
        if (max <= 0) return;

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(0, h - (levels[0] / max) * h), isFilled: false, isClosed: false);
            var pts = new Point[levels.Length - 1];
            for (int i = 1; i < levels.Length; i++)
            {
                // Bin i maps to x = i/(n−1)·w, so the first bin sits at the left edge and the last
                // at the right edge.
                double x = i / (double)(levels.Length - 1) * w;
                double y = h - (levels[i] / max) * h;
                pts[i - 1] = new Point(x, y);
            }
            ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        // The wide dark halo is drawn first and the thin white line over it, so the curve stays
        // visible over bright bars.
        dc.DrawGeometry(null, LumaHalo, geo);
        dc.DrawGeometry(null, LumaLine, geo);
    }

    /// <summary>5-tap Gaussian-ish smoothing on the main luminance curve only.</summary>
    private static double[] Smooth(int[] bins)
    {
        int n = bins.Length;
        var o = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Neighbour indices are clamped at both ends, and the 1-2-3-2-1 weights sum to 9.
            // Example: bin 0 becomes (6·b0 + 2·b1 + b2)/9.
            int i0 = i >= 2 ? i - 2 : 0;
            int i1 = i >= 1 ? i - 1 : 0;
            int i2 = i + 1 < n ? i + 1 : n - 1;
            int i3 = i + 2 < n ? i + 2 : n - 1;
            o[i] = (bins[i0] + 2 * bins[i1] + 3 * bins[i] + 2 * bins[i2] + bins[i3]) / 9.0;
        }
        return o;
    }
}

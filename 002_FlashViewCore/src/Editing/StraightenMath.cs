using System;

namespace FlashView.Core.Editing;

/// <summary>
/// Pure straighten (free-rotate) math.
/// The user drags a line along something that should be level → the level angle; the image rotates by it, and the
/// largest aspect-preserving crop INSIDE the rotated image is taken. Resampling is BICUBIC (Catmull-Rom).
/// </summary>
public static class StraightenMath
{
    /// <summary>Max auto-straighten angle (degrees), clamps a wild drag.</summary>
    public const double MaxLevelDegrees = 15;

    /// <summary>
    /// Signed angle (degrees) of the drawn line so that rotating the image by it makes the line level.
    /// The line direction is folded to (−90,90]; a near-horizontal line is levelled to 0°, a near-vertical one
    /// to ±90°. Degenerate → 0.
    /// </summary>
    public static double LevelAngleDegrees(double x0, double y0, double x1, double y1)
    {
        double dx = x1 - x0, dy = y1 - y0;
        if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9) return 0;
        // Folding by 180 makes the result independent of which end the drag started from.
        var deg = Math.Atan2(dy, dx) * 180 / Math.PI;          // (−180,180]
        while (deg <= -90) deg += 180;                          // fold to (−90,90]
        while (deg > 90) deg -= 180;
        // Map to the residual about 0 (level = 0): a line tilted +d needs rotation angle −d (and a near-vertical
        // line, folded to ±90, is corrected by 90 → 0; near-horizontal ±0 → 0).
        double angle;
        // Example: a line at +10° gives −10; one at 80° gives 10, treating it as a vertical that
        // leans 10°.
        if (Math.Abs(deg) <= 45) angle = -deg;               // tilt +d → rotate by −d
        else angle = deg > 0 ? 90 - deg : -90 - deg;           // near-vertical (±90) → 0
        return angle;
    }

    /// <summary>Clamp the auto-straighten angle to ±<paramref name="max"/> degrees.</summary>
    public static double ClampAngle(double degrees, double max = MaxLevelDegrees) => Math.Clamp(degrees, -max, max);

    /// <summary>
    /// The largest axis-oriented rect that fits INSIDE an image rotated by <paramref name="angleDegrees"/> while
    /// keeping <paramref name="aspect"/> (width/height; null → the source aspect). Returned centred in
    /// SOURCE pixel coords.
    /// Closed form: h = min(W/(a·cosθ + sinθ), H/(a·sinθ + cosθ)), w = a·h, each then clipped to the image.
    /// </summary>
    public static CropRect LargestInscribedRect(double imgW, double imgH, double angleDegrees, double? aspect = null)
    {
        var a = aspect ?? (imgW / Math.Max(1e-9, imgH));
        // A zero aspect falls back to the source aspect; a negative one is used by magnitude.
        a = Math.Abs(a) < 1e-9 ? imgW / Math.Max(1e-9, imgH) : Math.Abs(a);
        // The crop is symmetric in the angle, so only its magnitude matters.
        var rad = Math.Abs(angleDegrees) * Math.PI / 180;
        double c = Math.Cos(rad), s = Math.Sin(rad);
        // Half-height limits from the rotated rect's bounding width and height; the smaller one wins.
        var scaleW = imgW / (2 * (a * c + s));
        var scaleH = imgH / (2 * (a * s + c));
        var k = Math.Min(scaleW, scaleH);
        var rh = 2 * k;
        var rw = a * rh;
        var rwC = Math.Min(rw, imgW);
        rh = Math.Min(rh, imgH);
        return new CropRect((imgW - rwC) / 2, (imgH - rh) / 2, rwC, rh);
    }

    /// <summary>
    /// "Fill" mode: for a CENTER-anchored axis-oriented rect of size <paramref name="w"/>×<paramref name="h"/>
    /// (source px, centered at <paramref name="cx"/>,<paramref name="cy"/>), the scale at which it lies entirely
    /// inside the image rotated by <paramref name="angleDegrees"/> (1 = the rect still fits as-is, capped at 1).
    /// Each rotated corner direction is clipped against the image edges. Returns &lt;1 when the requested rect
    /// can't fill the straightened frame, 0 for empty input.
    /// </summary>
    public static double FitScaleInRotated(double imgW, double imgH, double angleDegrees,
                                           double cx, double cy, double w, double h)
    {
        if (imgW <= 0 || imgH <= 0 || w <= 0 || h <= 0) return 0;
        var rad = angleDegrees * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        // The rect centre is rotated about the image centre, matching the renderer's rotation
        // about width/2,height/2.
        double pcx = cx - imgW / 2, pcy = cy - imgH / 2;
        // Rotated rect centre in source coords.
        double qx = pcx * cos + pcy * sin + imgW / 2;
        double qy = -pcx * sin + pcy * cos + imgH / 2;
        double hw = w / 2, hh = h / 2;
        double s = 1;
        for (int i = 0; i < 4; i++)
        {
            // The bits of i walk the four corner sign combinations (±hw, ±hh).
            double su = (i & 1) == 0 ? 1 : -1, sv = (i & 2) == 0 ? 1 : -1;
            double dx = su * hw * cos + sv * hh * sin, dy = -su * hw * sin + sv * hh * cos;
            s = Math.Min(s, AxisLimit(qx, dx, imgW));
            s = Math.Min(s, AxisLimit(qy, dy, imgH));
        }
        // A centre already outside the image gives a negative limit, clamped here to 0.
        return Math.Max(0, s);
    }

    private static double AxisLimit(double q, double v, double max)
    {
        // Scale at which this corner direction reaches the far edge (positive v) or the zero edge
        // (negative v).
        if (v > 1e-12) return (max - q) / v;
        if (v < -1e-12) return q / -v;
        return double.PositiveInfinity;     // direction parallel to this edge → no constraint
    }

    /// <summary>Fixed 4-tap Catmull-Rom weights at fractional offset <paramref name="frac"/> ∈[0,1), for taps at
    /// integer offsets −1,0,+1,+2.</summary>
    public static (double W0, double W1, double W2, double W3) CubicWeights(double frac)
    {
        var t = frac;
        // The four weights sum to 1 for any t; at t=0 they are (0,1,0,0), so whole-pixel positions
        // copy exactly.
        double w0 = ((-0.5 * t + 1.0) * t - 0.5) * t;            // tap x−1
        double w1 = (1.5 * t - 2.5) * t * t + 1.0;              // tap x
        double w2 = ((-1.5 * t + 2.0) * t + 0.5) * t;           // tap x+1
        double w3 = (0.5 * t - 0.5) * t * t;                    // tap x+2
        return (w0, w1, w2, w3);
    }
}

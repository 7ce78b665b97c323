using System;

namespace FlashView.Core.Editing;

/// <summary>
/// A (possibly rotated) rectangular obscure/privacy region, in IMAGE pixel coords: centre + size (width only
/// along the region's local X, height only along its local Y) + a rotation (radians).
/// </summary>
public readonly record struct RedactRegion(double Cx, double Cy, double Width, double Height, double Angle)
{
    public double HalfW => Width / 2;
    public double HalfH => Height / 2;
}

/// <summary>
/// Math for rectangle redaction + rotate + handle resize. A region is a centre/size/angle box; it
/// moves, rotates (about its centre — Cx,Cy unchanged, only Angle changes), and each handle resizes along the
/// appropriate local axes. Pure.
/// </summary>
public static class RedactMath
{
    /// <summary>Minimum width/height (image px) when creating or resizing a region.</summary>
    public const double MinEdge = 12;

    // ── basis vectors ──

    public static (double X, double Y) AxisX(double angle) => (Math.Cos(angle), Math.Sin(angle));
    public static (double X, double Y) AxisY(double angle) => (-Math.Sin(angle), Math.Cos(angle));

    /// <summary>The four corners of <paramref name="r"/> in image order: TL, TR, BR, BL.</summary>
    public static (double X, double Y)[] Corners(RedactRegion r)
    {
        var (axX, ayX) = AxisX(r.Angle);
        var (axY, ayY) = AxisY(r.Angle);
        (double X, double Y) ToWorld(double lx, double ly) => (r.Cx + (lx * axX) + (ly * axY), r.Cy + (lx * ayX) + (ly * ayY));
        return new[]
        {
            ToWorld(-r.HalfW, -r.HalfH), ToWorld(r.HalfW, -r.HalfH), ToWorld(r.HalfW, r.HalfH), ToWorld(-r.HalfW, r.HalfH)
        };
    }

    /// <summary>World → local (unrotated, centre-relative) coordinates.</summary>
    public static (double Lx, double Ly) ToLocal(RedactRegion r, double px, double py)
    {
        var dx = px - r.Cx; var dy = py - r.Cy;
        var c = Math.Cos(r.Angle); var s = Math.Sin(r.Angle);
        // Inverse rotation by Angle, the transpose of the AxisX/AxisY basis used by Corners, so
        // Contains agrees with the drawn corners.
        return ((dx * c) + (dy * s), (-dx * s) + (dy * c));
    }

    public static bool Contains(RedactRegion r, double px, double py)
    {
        var (lx, ly) = ToLocal(r, px, py);
        // Edges are inclusive, so a pixel exactly on the boundary is covered.
        return Math.Abs(lx) <= r.HalfW && Math.Abs(ly) <= r.HalfH;
    }

    // ── create / transform ──

    /// <summary>A freshly dragged region (angle 0) from a corner-drag, clamping to min size.</summary>
    public static RedactRegion CreateFromDrag(double startX, double startY, double curX, double curY)
    {
        // Each side is at least MinEdge; a zero-length click still makes a 12×12 region centred on
        // the click.
        var w = Math.Max(Math.Abs(curX - startX), MinEdge);
        var h = Math.Max(Math.Abs(curY - startY), MinEdge);
        return new RedactRegion(Cx: (startX + curX) / 2, Cy: (startY + curY) / 2, Width: w, Height: h, Angle: 0);
    }

    public static RedactRegion Move(RedactRegion r, double dx, double dy) => r with { Cx = r.Cx + dx, Cy = r.Cy + dy };

    /// <summary>Rotate so the region's local +X points toward (px,py) — no angle offset, so the gizmo's "flat"
    /// glyph sits EXACTLY on the handle ("Alt = free rotation").</summary>
    public static RedactRegion Rotate(RedactRegion r, double px, double py) => r with
    {
        Angle = Math.Atan2(py - r.Cy, px - r.Cx)
    };

    /// <summary>
    /// Corner handles (NW/NE/SE/SW, use BOTH axes) move that corner freely — both dims change. Edge handles
    /// (N/E/S/W) resize along that axis only, holding the opposite edge (and the perpendicular dimension).
    /// </summary>
    public static RedactRegion Resize(RedactRegion r, RedactHandle handle, double px, double py)
    {
        var (sx, sy) = HandleSign(handle);
        if (sx == 0 && sy == 0) return r;
        var (uX, uY) = AxisX(r.Angle);
        var (vX, vY) = AxisY(r.Angle);
        // Opposite-corner anchor (world position of the corner OPPOSITE the dragged handle).
        var anchorX = r.Cx - (sx * r.HalfW * uX) - (sy * r.HalfH * vX);
        var anchorY = r.Cy - (sx * r.HalfW * uY) - (sy * r.HalfH * vY);
        var dx = px - anchorX; var dy = py - anchorY;
        // Width is the projection of the anchor-to-pointer vector on local X, signed so dragging
        // past the anchor goes negative and clamps to MinEdge instead of flipping the box.
        double w = sx != 0 ? Math.Max((dx * uX + dy * uY) * sx, MinEdge) : r.Width;
        double h = sy != 0 ? Math.Max((dx * vX + dy * vY) * sy, MinEdge) : r.Height;
        // New centre = anchor + sx*(w/2)*u + sy*(h/2)*v.
        var ncx = anchorX + (sx * (w / 2) * uX) + (sy * (h / 2) * vX);
        var ncy = anchorY + (sx * (w / 2) * uY) + (sy * (h / 2) * vY);
        return new RedactRegion(Cx: ncx, Cy: ncy, Width: w, Height: h, Angle: r.Angle);
    }

    /// <summary>
    /// Handle signs give the direction of the dragged side along local X and Y; an unknown handle
    /// maps to (0,0), which Resize returns unchanged.
    /// </summary>
    private static (int Sx, int Sy) HandleSign(RedactHandle h) => h switch
    {
        RedactHandle.TopLeft => (-1, -1), RedactHandle.Top => (0, -1), RedactHandle.TopRight => (1, -1),
        RedactHandle.Right => (1, 0), RedactHandle.BottomRight => (1, 1), RedactHandle.Bottom => (0, 1),
        RedactHandle.BottomLeft => (-1, 1), RedactHandle.Left => (-1, 0),
        _ => (0, 0)
    };

    /// <summary>Pure per-pixel mask for a rotated region (the obscure effect fills masked pixels), testable
    /// without an image stack.</summary>
    public readonly struct RedactMask
    {
        private readonly double _cx, _cy, _cos, _sin, _halfW, _halfH;
        public RedactMask(RedactRegion r)
        {
            // Cosine and sine are cached once so per-pixel tests repeat only the multiply-adds of
            // ToLocal.
            _cx = r.Cx; _cy = r.Cy; _cos = Math.Cos(r.Angle); _sin = Math.Sin(r.Angle);
            _halfW = r.HalfW; _halfH = r.HalfH;
        }
        public bool Contains(double px, double py)
        {
            var dx = px - _cx; var dy = py - _cy;
            var lx = (dx * _cos) + (dy * _sin);
            var ly = (-dx * _sin) + (dy * _cos);
            return Math.Abs(lx) <= _halfW && Math.Abs(ly) <= _halfH;
        }
    }
}

using FlashView.Core.Editing;

namespace FlashView.App.Controls;

/// <summary>The part of the crop frame a drag holds.</summary>
internal enum CropGrip { None, New, Move, Left, Top, Right, Bottom, TopLeft, TopRight, BottomRight, BottomLeft }

/// <summary>
/// The crop frame's rules, in image pixels of a <c>w</c> x <c>h</c> frame: a frame never leaves the
/// image, and with an aspect (width over height) it keeps that aspect through every drag.
/// </summary>
internal static class CropFrame
{
    /// <summary>Smallest side in image pixels, so a frame never collapses.</summary>
    public const double MinSide = 8;

    /// <summary>The view model's ratio is long over short side; the frame's aspect follows the orientation.</summary>
    public static double? Aspect(double? ratio, bool portrait)
        => ratio is > 0 and { } r ? (portrait ? 1 / r : r) : null;

    /// <summary>
    /// The frame spanned from <paramref name="ax"/>,<paramref name="ay"/> (the fixed corner) to the
    /// pointer, which is first held inside the image; with an aspect the frame shrinks on the longer side.
    /// </summary>
    public static CropRect FromCorners(double ax, double ay, double px, double py, double? aspect, double w, double h)
    {
        px = Math.Clamp(px, 0, w);
        py = Math.Clamp(py, 0, h);
        double dw = Math.Max(Math.Abs(px - ax), MinSide);
        double dh = Math.Max(Math.Abs(py - ay), MinSide);
        if (aspect is { } a)
        {
            if (dw / dh > a) dw = dh * a;
            else dh = dw / a;
        }
        double x = px < ax ? ax - dw : ax;
        double y = py < ay ? ay - dh : ay;
        return Inside(new CropRect(x, y, dw, dh), w, h);
    }

    /// <summary>
    /// Resizes <paramref name="start"/> by one grip. Corners keep the opposite corner; an edge keeps the
    /// opposite edge and, with an aspect, grows the other side about the frame's centre line.
    /// </summary>
    public static CropRect Resize(CropRect start, CropGrip grip, double px, double py, double? aspect, double w, double h)
    {
        double l = start.X, t = start.Y, r = start.X + start.Width, b = start.Y + start.Height;
        switch (grip)
        {
            case CropGrip.TopLeft: return FromCorners(r, b, px, py, aspect, w, h);
            case CropGrip.TopRight: return FromCorners(l, b, px, py, aspect, w, h);
            case CropGrip.BottomRight: return FromCorners(l, t, px, py, aspect, w, h);
            case CropGrip.BottomLeft: return FromCorners(r, t, px, py, aspect, w, h);
            case CropGrip.Left: l = Math.Clamp(px, 0, r - MinSide); break;
            case CropGrip.Right: r = Math.Clamp(px, l + MinSide, w); break;
            case CropGrip.Top: t = Math.Clamp(py, 0, b - MinSide); break;
            case CropGrip.Bottom: b = Math.Clamp(py, t + MinSide, h); break;
            default: return start;
        }
        if (aspect is not { } a) return new CropRect(l, t, r - l, b - t);

        if (grip is CropGrip.Left or CropGrip.Right)
        {
            // The height follows the width about the centre line, as far as the image allows.
            double cy = start.CenterY;
            double fh = Math.Min((r - l) / a, 2 * Math.Min(cy, h - cy));
            double fw = fh * a;
            return grip == CropGrip.Left
                ? new CropRect(r - fw, cy - fh / 2, fw, fh)
                : new CropRect(l, cy - fh / 2, fw, fh);
        }
        double cx = start.CenterX;
        double ew = Math.Min((b - t) * a, 2 * Math.Min(cx, w - cx));
        double eh = ew / a;
        return grip == CropGrip.Top
            ? new CropRect(cx - ew / 2, b - eh, ew, eh)
            : new CropRect(cx - ew / 2, t, ew, eh);
    }

    /// <summary>The largest frame of <paramref name="aspect"/> inside <paramref name="r"/>, about its centre.</summary>
    public static CropRect FitAspect(CropRect r, double aspect)
    {
        double fw = r.Width, fh = r.Height;
        if (fw / fh > aspect) fw = fh * aspect;
        else fh = fw / aspect;
        return new CropRect(r.CenterX - fw / 2, r.CenterY - fh / 2, fw, fh);
    }

    /// <summary>The frame turned a quarter about its centre (landscape to portrait), shrunk and moved to stay inside.</summary>
    public static CropRect Swap(CropRect r, double w, double h)
    {
        double fw = r.Height, fh = r.Width;
        double s = Math.Min(1, Math.Min(w / fw, h / fh));
        fw *= s;
        fh *= s;
        return Inside(new CropRect(r.CenterX - fw / 2, r.CenterY - fh / 2, fw, fh), w, h);
    }

    /// <summary>The frame shifted (not resized) so it lies inside the image.</summary>
    public static CropRect Inside(CropRect r, double w, double h)
    {
        double fw = Math.Min(r.Width, w), fh = Math.Min(r.Height, h);
        return new CropRect(Math.Clamp(r.X, 0, w - fw), Math.Clamp(r.Y, 0, h - fh), fw, fh);
    }
}

using System;
using System.Collections.Generic;

namespace FlashView.Core.Editing;

/// <summary>
/// Moves redact regions between the spaces of an edit. Source: pixels of the upright source.
/// Display: the straightened (turned about the image centre by the straighten angle, clockwise on
/// screen, as <see cref="StraightenRenderer"/> does) and cropped image, with both axes normalised
/// to the crop's width, as the redact overlay holds them. Buffer: pixels of a render that is
/// <c>bufWidth</c> wide.
/// </summary>
public static class RedactGeometry
{
    /// <summary>Source pixels to display units, for a source of <paramref name="srcW"/> x
    /// <paramref name="srcH"/> straightened by <paramref name="angle"/> degrees and cut to
    /// <paramref name="crop"/> (pixels of the straightened frame).</summary>
    public static List<RedactRegion> ListToDisplay(IReadOnlyList<RedactRegion> regions, double srcW, double srcH,
        double angle, CropRect crop)
    {
        double rad = angle * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        double scale = crop.Width > 0 ? crop.Width : 1;
        var result = new List<RedactRegion>(regions.Count);
        foreach (var r in regions)
        {
            double dx = r.Cx - srcW / 2, dy = r.Cy - srcH / 2;
            double x = dx * cos - dy * sin + srcW / 2, y = dx * sin + dy * cos + srcH / 2;
            result.Add(new RedactRegion((x - crop.X) / scale, (y - crop.Y) / scale,
                r.Width / scale, r.Height / scale, r.Angle + rad));
        }
        return result;
    }

    /// <summary>The inverse of <see cref="ListToDisplay"/>.</summary>
    public static List<RedactRegion> ListToSource(IReadOnlyList<RedactRegion> regions, double srcW, double srcH,
        double angle, CropRect crop)
    {
        double rad = angle * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        double scale = crop.Width > 0 ? crop.Width : 1;
        var result = new List<RedactRegion>(regions.Count);
        foreach (var r in regions)
        {
            double dx = r.Cx * scale + crop.X - srcW / 2, dy = r.Cy * scale + crop.Y - srcH / 2;
            result.Add(new RedactRegion(dx * cos + dy * sin + srcW / 2, -dx * sin + dy * cos + srcH / 2,
                r.Width * scale, r.Height * scale, r.Angle - rad));
        }
        return result;
    }

    /// <summary>Display units to pixels of a buffer <paramref name="bufWidth"/> wide.</summary>
    public static List<RedactRegion> ListToBuffer(IReadOnlyList<RedactRegion> regions, int bufWidth)
    {
        var result = new List<RedactRegion>(regions.Count);
        foreach (var r in regions)
            result.Add(new RedactRegion(r.Cx * bufWidth, r.Cy * bufWidth, r.Width * bufWidth, r.Height * bufWidth, r.Angle));
        return result;
    }

    /// <summary>Source-pixel regions of a <paramref name="width"/> x <paramref name="height"/>
    /// image turned with it by a quarter turn. The turned box keeps its angle and swaps its sides,
    /// which covers the same pixels as turning its angle.</summary>
    public static List<RedactRegion> RotateQuarterAll(IReadOnlyList<RedactRegion> regions, double width, double height,
        bool clockwise)
    {
        var result = new List<RedactRegion>(regions.Count);
        foreach (var r in regions)
        {
            // Clockwise (x, y) goes to (height - y, x); counter-clockwise to (y, width - x).
            result.Add(clockwise
                ? new RedactRegion(height - r.Cy, r.Cx, r.Height, r.Width, r.Angle)
                : new RedactRegion(r.Cy, width - r.Cx, r.Height, r.Width, r.Angle));
        }
        return result;
    }
}

using System;
using System.Collections.Generic;
using FlashView.Core.Raw;

namespace FlashView.Core.Editing;

/// <summary>
/// A non-destructive edit of one photo, stored beside it as <c>{file}.fvedit</c>: straighten angle
/// (degrees), crop (normalised to the source), redactions (source pixels), the grade and, for RAW
/// sources, the develop settings. <see cref="SourceWidth"/>, <see cref="SourceHeight"/> and
/// <see cref="Orientation"/> record the upright source the geometry was drawn on.
/// </summary>
public sealed record EditRecipe(int Version, string Source, string Target, double Angle, CropRect? Crop,
    IReadOnlyList<RedactRegion> Redactions, RedactStyle RedactStyle, double RedactStrength, EditGradeData Grade,
    int SourceWidth, int SourceHeight, RawDevelopSettings? Raw, int Orientation)
{
    /// <summary>A recipe that changes nothing, rendering to the default edit name of the source.</summary>
    public static EditRecipe Empty(string sourceFileName)
        => new(1, sourceFileName, EditCopyNaming.DefaultTargetName(sourceFileName), 0, null,
            Array.Empty<RedactRegion>(), RedactStyle.Blur, 0.5, EditGradeData.Neutral, 0, 0, null, 0);

    /// <summary>True when rendering the recipe changes the photo: geometry, redactions, a grade
    /// other than neutral (the look strength and B&amp;W filter count only with a look chosen), or a
    /// RAW develop.</summary>
    public bool HasAnyEffect
        => Angle != 0 || Crop is not null || Redactions.Count > 0 || Raw is not null
           || (Grade.SafeLookName.Length > 0 ? Grade
               : Grade with { Strength = EditGradeData.Neutral.Strength, BwFilter = EditGradeData.Neutral.BwFilter }) != EditGradeData.Neutral;

    /// <summary>
    /// The recipe turned along with its source when the source's EXIF orientation has changed by
    /// quarter turns since the recipe was saved: crop, redactions and source size follow the image.
    /// A recipe without a stored orientation, or one related by a mirror, is returned unchanged.
    /// </summary>
    public EditRecipe RealignTo(int orientation)
    {
        if (Orientation == 0 || orientation == Orientation) return this;
        // Orientation 6 is one quarter turn clockwise, 3 two and 8 three.
        int turns = OrientationMath.Between(Orientation, orientation) switch { 6 => 1, 3 => 2, 8 => 3, _ => 0 };
        if (turns == 0) return this;
        CropRect? crop = Crop;
        var regions = new List<RedactRegion>(Redactions);
        int width = SourceWidth, height = SourceHeight;
        for (int i = 0; i < turns; i++)
        {
            if (crop is { } c) crop = CropMath.RotateNormalized(c, true);
            regions = RedactGeometry.RotateQuarterAll(regions, width, height, true);
            (width, height) = (height, width);
        }
        return this with
        {
            Crop = crop, Redactions = regions, SourceWidth = width, SourceHeight = height, Orientation = orientation
        };
    }
}

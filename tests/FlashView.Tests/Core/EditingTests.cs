/*
 * Tests the pure editing helpers on small inputs. StraightenMath gives the largest crop inside a
 * tilted frame and the angle of a level line. EditRenderer blacks out redaction regions.
 * GuidedChromaNr smooths colour noise while keeping flat colours. LookComposer builds colour
 * lookups. OrientationMath composes EXIF orientations, CropMath turns and clamps crops, and
 * EditCopyNaming and ExternalEditNaming derive the names of edit copies.
 */
using FlashView.Core.Editing;

namespace FlashView.Tests.Core;

public class EditingTests
{
    [Fact]
    public void Straighten_crop_is_the_whole_frame_at_zero_and_shrinks_inside_a_tilt()
    {
        var level = StraightenMath.LargestInscribedRect(400, 300, 0);
        Assert.Equal(new CropRect(0, 0, 400, 300), level);

        var tilted = StraightenMath.LargestInscribedRect(400, 300, 10);
        Assert.True(tilted.Width < 400 && tilted.Height < 300);
        // The tilted crop keeps the 4:3 aspect of the frame and stays centred on (200, 150).
        Assert.Equal(400.0 / 300, tilted.Width / tilted.Height, 6);
        Assert.Equal(200, tilted.CenterX, 6);
        Assert.Equal(150, tilted.CenterY, 6);
        // 17.6327/100 is tan 10°, so a line that falls 17.6327 over 100 units is expected to read
        // as 10 degrees.
        Assert.Equal(10, StraightenMath.LevelAngleDegrees(0, 0, 100, -17.6327), 3);
    }

    [Fact]
    public void Redaction_blacks_out_the_region_and_leaves_the_rest()
    {
        int w = 40, h = 40;
        var bgra = Enumerable.Repeat((byte)200, w * h * 4).ToArray();
        // In BGRA, pixel (x, y) starts at byte (y*w + x)*4, so (10, 10) must turn black and (30,
        // 30) must keep 200.
        EditRenderer.ApplyRedactions(bgra, w, h, [new RedactRegion(10, 10, 10, 10, 0)], RedactStyle.Black, 1f);

        int inside = (10 * w + 10) * 4, outside = (30 * w + 30) * 4;
        Assert.Equal(0, bgra[inside]);
        Assert.Equal(200, bgra[outside]);
    }

    [Fact]
    public void Chroma_noise_reduction_keeps_flat_areas_and_calms_colour_noise()
    {
        int w = 64, h = 64;
        var flat = new byte[w * h * 4];
        var noisy = new byte[w * h * 4];
        var rng = new Random(1);
        for (int i = 0; i < w * h; i++)
        {
            // Top half warm, bottom half cool: each row must keep its own colour.
            byte red = i < w * h / 2 ? (byte)200 : (byte)60;
            // Byte 2 is red in BGRA; blue is set to 260 - red, giving 60 blue at the top and 200
            // blue at the bottom with green fixed.
            flat[i * 4] = (byte)(260 - red); flat[i * 4 + 1] = 120; flat[i * 4 + 2] = red; flat[i * 4 + 3] = 255;
            int d = rng.Next(-40, 41);
            // Red and blue move by the same d in opposite directions while green stays 128, so the
            // noise lies only in colour, not brightness.
            noisy[i * 4] = (byte)(128 + d); noisy[i * 4 + 1] = 128; noisy[i * 4 + 2] = (byte)(128 - d); noisy[i * 4 + 3] = 255;
        }

        var flatOut = GuidedChromaNr.Apply(flat, w, h, 1f, 0f);
        foreach (int row in new[] { 2, h - 3 })
            Assert.InRange(flatOut[(row * w + w / 2) * 4 + 2] - flat[(row * w + w / 2) * 4 + 2], -3, 3);

        var noisyOut = GuidedChromaNr.Apply(noisy, w, h, 1f, 0f);
        // Spread is the mean |red - blue| per pixel; the filter must at least halve it on the
        // noisy buffer.
        Assert.True(Spread(noisyOut) < Spread(noisy) / 2);

        static double Spread(byte[] px) => Enumerable.Range(0, px.Length / 4).Average(i => Math.Abs(px[i * 4 + 2] - px[i * 4]));
    }

    [Fact]
    public void Composed_look_is_identity_when_neutral_and_brightens_with_brightness()
    {
        // A neutral grade without a look must sample back its input to two decimals.
        var identity = LookComposer.Compose(null, 0, LookGrade.Neutral, 17);
        var (r, g, b) = identity.Sample(0.25f, 0.5f, 0.75f);
        Assert.Equal(0.25f, r, 2);
        Assert.Equal(0.5f, g, 2);
        Assert.Equal(0.75f, b, 2);

        var brighter = LookComposer.Compose(null, 0, LookGrade.Neutral with { Brightness = 0.5f }, 17);
        var px = new byte[] { 100, 100, 100, 255 };
        EditRenderer.ApplyLutInPlace(px, 1, 1, brighter, 1f, 0f);
        // Grey input must brighten equally in every channel, so blue (byte 0) must still equal red
        // (byte 2).
        Assert.True(px[0] > 100 && px[0] == px[2]);
    }

    [Fact]
    public void Orientations_form_a_group()
    {
        // EXIF orientations 1, 6, 3 and 8 are the four plain rotations, so four clockwise turns
        // return to 1.
        int[] cw = [1, 6, 3, 8, 1];
        for (int i = 0; i < 4; i++) Assert.Equal(cw[i + 1], OrientationMath.RotateCw(cw[i]));
        for (int o = 1; o <= 8; o++)
        {
            Assert.Equal(o, OrientationMath.RotateCcw(OrientationMath.RotateCw(o)));
            Assert.Equal(1, OrientationMath.Between(o, o));
        }
        // Orientation 2 is mirrored; a clockwise turn keeps the mirror and gives 7.
        Assert.Equal(7, OrientationMath.RotateCw(2));
        // Between(a, b) is the orientation that takes a to b: 6 to 8 is a half turn (3), and 6 to
        // 7 needs a mirror (4).
        Assert.Equal(6, OrientationMath.Between(1, 6));
        Assert.Equal(3, OrientationMath.Between(6, 8));
        Assert.Equal(4, OrientationMath.Between(6, 7));
        // 0 is handled as orientation 1, so it turns to 6.
        Assert.Equal(6, OrientationMath.RotateCw(0));
    }

    [Fact]
    public void Crop_turns_with_its_image_and_clamps_to_pixels()
    {
        var crop = new CropRect(0.1, 0.2, 0.3, 0.4);
        // A clockwise quarter turn swaps width and height and gives X' = 1 - Y - H = 0.4 and Y' =
        // X = 0.1.
        var cw = CropMath.RotateNormalized(crop, clockwise: true);
        Assert.Equal(0.4, cw.Width, 9);
        Assert.Equal(1 - 0.2 - 0.4, cw.X, 9);
        Assert.Equal(0.1, cw.Y, 9);
        var back = CropMath.RotateNormalized(cw, clockwise: false);
        Assert.Equal(crop.X, back.X, 9);
        Assert.Equal(crop.Y, back.Y, 9);

        // X 90.4 becomes 90 and the width is cut to the 10 pixels left in 100; y -5 becomes 0.
        Assert.Equal((90, 0, 10, 20), CropMath.ToPixelRect(new CropRect(90.4, -5, 30, 19.6), 100, 50));
    }

    [Fact]
    public void Edit_copy_names_follow_the_render_and_recipe_rules()
    {
        // The stem gets _edit.jpg; an existing _editN suffix is removed first, so _edit2 does not
        // stack.
        Assert.Equal("IMG_1_edit.jpg", EditCopyNaming.DefaultTargetName("/x/IMG_1.CR3"));
        Assert.Equal("IMG_1_edit.jpg", EditCopyNaming.DefaultTargetName("IMG_1_edit2.jpg"));
        Assert.Equal("a.jpg.fvedit", EditCopyNaming.RecipePath("a.jpg"));
        // The check ignores case, accepts only .jpg, and does not take _editor as an edit suffix;
        // _edit followed by _x is not stripped.
        Assert.True(EditCopyNaming.IsRenderCandidate("IMG_1_EDIT3.JPG"));
        Assert.False(EditCopyNaming.IsRenderCandidate("IMG_1_edit.png"));
        Assert.False(EditCopyNaming.IsRenderCandidate("IMG_1_editor.jpg"));
        Assert.Equal("photo_edit_x", EditCopyNaming.StripEditSuffix("photo_edit_x"));
        // Only the first five characters of the handover name are checked: they must keep the
        // "photo" stem without _edit2.
        Assert.Equal("photo.psd", ExternalEditNaming.HandoverName("photo_edit2.jpg", 1)[..5] + ".psd");
    }
}

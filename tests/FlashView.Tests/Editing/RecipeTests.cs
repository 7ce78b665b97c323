/*
 * Tests edit recipes and presets. RecipeStore and PresetStore must round-trip through JSON and
 * return null or empty on bad input. RealignTo moves the crop and redactions with a quarter turn,
 * and RedactGeometry converts redactions between source pixels and the cropped display.
 * HasAnyEffect counts look strength only when a look is chosen.
 */
using FlashView.Core.Editing;
using FlashView.Core.Raw;

namespace FlashView.Tests.Editing;

public class RecipeTests
{
    /// <summary>
    /// The sample sets crop, angle, redactions, grade, size, raw settings and orientation, so the
    /// round trip covers each kind of field.
    /// </summary>
    private static readonly EditRecipe Sample = EditRecipe.Empty("a.jpg") with
    {
        Angle = 2.5,
        Crop = new CropRect(0, 0, 0.5, 0.5),
        Redactions = [new RedactRegion(50, 30, 20, 10, 0)],
        RedactStyle = RedactStyle.Mosaic,
        Grade = EditGradeData.Neutral with { LookName = "Warm", Contrast = 0.25 },
        SourceWidth = 400,
        SourceHeight = 300,
        Raw = new RawDevelopSettings(0.5f, 10, 0, 0, 0, 0, 0, 0.4f, true),
        Orientation = 1,
    };

    [Fact]
    public void Recipe_and_presets_survive_json_and_bad_json_is_refused()
    {
        string json = RecipeStore.Serialize(Sample);
        var back = RecipeStore.Deserialize(json)!;
        // Serializing the read-back recipe must give the same text again.
        Assert.Equal(json, RecipeStore.Serialize(back));
        Assert.Equal(Sample.Crop, back.Crop);
        Assert.Equal(Sample.Redactions, back.Redactions);
        Assert.Equal(Sample.Grade, back.Grade);
        Assert.True(back.HasAnyEffect);
        Assert.False(EditRecipe.Empty("a.jpg").HasAnyEffect);
        Assert.Null(RecipeStore.Deserialize(null));
        Assert.Null(RecipeStore.Deserialize("{ not json"));
        // Null, malformed JSON and a JSON array must each give null instead of throwing.
        Assert.Null(RecipeStore.Deserialize("[1, 2]"));

        var presets = PresetStore.Upsert([], new EditPreset("Warm", EditGradeData.Neutral));
        presets = PresetStore.Upsert(presets, new EditPreset("Cool", Sample.Grade));
        // Upsert matches names without regard to case: "WARM" replaces "Warm" in its place and
        // takes the new name, so the order stays WARM then Cool.
        presets = PresetStore.Upsert(presets, new EditPreset("WARM", Sample.Grade));
        var read = PresetStore.Deserialize(PresetStore.Serialize(presets));
        Assert.Equal(["WARM", "Cool"], read.Select(p => p.Name));
        Assert.Equal(Sample.Grade, read[0].Grade);
        // Remove also ignores case, and broken JSON or null gives an empty list.
        Assert.Equal(["Cool"], PresetStore.Remove(read, "warm").Select(p => p.Name));
        Assert.Empty(PresetStore.Deserialize("{\"broken\""));
        Assert.Empty(PresetStore.Deserialize(null));
    }

    [Fact]
    public void Realign_after_a_quarter_turn_moves_crop_and_redactions_with_the_image()
    {
        // Orientation 6 is a quarter turn: crop X' = 1 - Y - H = 0.5 and Y' = X = 0. The redaction
        // centre (50, 30) in a 400×300 frame moves to (300 - 30, 50) = (270, 50), and its size
        // swaps to 10×20.
        var turned = Sample.RealignTo(6);
        Assert.Equal(new CropRect(0.5, 0, 0.5, 0.5), turned.Crop);
        Assert.Equal(new RedactRegion(270, 50, 10, 20, 0), turned.Redactions[0]);
        Assert.Equal((300, 400, 6), (turned.SourceWidth, turned.SourceHeight, turned.Orientation));
        Assert.Equal(Sample.Crop, turned.RealignTo(1).Crop);
        Assert.Equal(Sample.Redactions, turned.RealignTo(1).Redactions);
        // Realigning to the current orientation returns the same instance.
        Assert.Same(Sample, Sample.RealignTo(1));
    }

    [Fact]
    public void Redactions_map_to_the_cropped_display_and_back()
    {
        var crop = new CropRect(100, 50, 200, 150);
        // Both axes are divided by the crop width 200: x (50 - 100)/200 = -0.25, y (30 - 50)/200 =
        // -0.1, size 20/200 = 0.1 and 10/200 = 0.05.
        var display = RedactGeometry.ListToDisplay(Sample.Redactions, 400, 300, 0, crop);
        Assert.Equal(new RedactRegion(-0.25, -0.1, 0.1, 0.05, 0), display[0]);
        // Scaling back by width 400 gives -100, -40, 40 and 20.
        Assert.Equal(new RedactRegion(-100, -40, 40, 20, 0), RedactGeometry.ListToBuffer(display, 400)[0]);

        var tilted = RedactGeometry.ListToDisplay(Sample.Redactions, 400, 300, 5, crop);
        // With a 5° tilt, mapping to the display and back must restore the centre (50, 30) and
        // angle 0.
        var back = RedactGeometry.ListToSource(tilted, 400, 300, 5, crop)[0];
        Assert.Equal(50, back.Cx, 9);
        Assert.Equal(30, back.Cy, 9);
        Assert.Equal(0, back.Angle, 9);
    }

    [Fact]
    public void Look_strength_and_bw_filter_count_as_an_effect_only_with_a_look_chosen()
    {
        // Strength and BwFilter alone, with no look named, are not an effect; adding LookName
        // makes them count.
        var strengthOnly = EditRecipe.Empty("a.jpg") with { Grade = EditGradeData.Neutral with { Strength = 0.4, BwFilter = 0.7 } };
        Assert.False(strengthOnly.HasAnyEffect);
        Assert.True((strengthOnly with { Grade = strengthOnly.Grade with { LookName = "Warm" } }).HasAnyEffect);
    }
}

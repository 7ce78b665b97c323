/*
 * Tests the look tools: parsing .cube files into LUTs, baking black-and-white LUTs from filter
 * weights, and finding .cube files in folders. It also tests noise estimates with their denoise
 * recommendations, and the compare cursor, which steps the candidate over the reference and stops
 * at the ends.
 */
using FlashView.Core.Editing;
using FlashView.Core.Navigation;

namespace FlashView.Tests.Editing;

public class LookTests
{
    [Fact]
    public void Cube_file_parses_to_its_lut_and_a_malformed_one_is_refused()
    {
        // A size-2 LUT needs 2³ = 8 points; red varies fastest, so the second line is At(1, 0, 0)
        // and the last is At(1, 1, 1).
        var text = "# two points\nTITLE \"x\"\nLUT_3D_SIZE 2\n"
            + "0 0 0\n1 0 0\n0 1 0\n1 1 0\n0 0 1\n1 0 1\n0 1 1\n0.5 0.25 1\n";
        var lut = CubeLutParser.Parse(text);
        Assert.Equal(2, lut.Size);
        Assert.Equal((1f, 0f, 0f), lut.At(1, 0, 0));
        Assert.Equal((0.5f, 0.25f, 1f), lut.At(1, 1, 1));

        // A missing point, a non-numeric value and a 1D LUT must each throw FormatException.
        Assert.Throws<FormatException>(() => CubeLutParser.Parse(text.Replace("0.5 0.25 1\n", "")));
        Assert.Throws<FormatException>(() => CubeLutParser.Parse(text.Replace("1 1 0", "1 one 0")));
        Assert.Throws<FormatException>(() => CubeLutParser.Parse("LUT_1D_SIZE 2\n0 0 0\n1 1 1\n"));
    }

    [Fact]
    public void Black_and_white_lut_gives_equal_channels_for_every_filter()
    {
        foreach (float filter in new[] { -1f, 0f, 0.6f })
        {
            var (r, g, b) = LutBaker.BlackWhiteWeights(filter);
            // The weights must sum to 1 for each filter, and every sample of the baked LUT must
            // have equal channels.
            Assert.Equal(1f, r + g + b, 4);
            var (x, y, z) = LutBaker.BakeBlackWhite(9, r, g, b).Sample(0.9f, 0.3f, 0.1f);
            Assert.Equal(x, y);
            Assert.Equal(y, z);
        }
        // A positive filter value must raise the red weight above the neutral one.
        Assert.True(LutBaker.BlackWhiteWeights(1f).R > LutBaker.BlackWhiteWeights(0f).R);
    }

    [Fact]
    public void Lut_library_finds_the_cube_files_of_the_folders_given()
    {
        var root = Directory.CreateTempSubdirectory("fv-luts").FullName;
        try
        {
            var user = Directory.CreateDirectory(Path.Combine(root, "user")).FullName;
            File.WriteAllText(Path.Combine(root, "b.cube"), "");
            File.WriteAllText(Path.Combine(root, "a.CUBE"), "");
            File.WriteAllText(Path.Combine(root, "notes.txt"), "");
            File.WriteAllText(Path.Combine(user, "mine.cube"), "");

            // The missing folder is passed over; .CUBE counts and .txt does not; names drop the
            // extension, and a comes before b although b was written first.
            var found = LutLibrary.Discover([root, Path.Combine(root, "missing"), user]);
            Assert.Equal(["a", "b", "mine"], found.Select(e => e.Name));
            Assert.Equal(Path.Combine(user, "mine.cube"), found[2].Path);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Noise_estimate_is_higher_for_a_noisy_buffer_and_so_is_its_recommendation()
    {
        int w = 64, h = 64;
        var rng = new Random(3);
        byte[] Buffer(int amplitude)
        {
            var px = new byte[w * h * 4];
            for (int i = 0; i < px.Length; i += 4)
            {
                // Each channel gets its own random offset, so the noise is both in brightness and
                // in colour; amplitude 0 gives a flat buffer.
                for (int c = 0; c < 3; c++) px[i + c] = (byte)(120 + rng.Next(-amplitude, amplitude + 1));
                px[i + 3] = 255;
            }
            return px;
        }

        var flat = NoiseEstimator.Estimate(Buffer(0), w, h);
        var light = NoiseEstimator.Estimate(Buffer(6), w, h);
        var heavy = NoiseEstimator.Estimate(Buffer(30), w, h);
        Assert.True(flat.Luma < light.Luma && light.Luma < heavy.Luma);
        Assert.True(flat.Chroma < light.Chroma && light.Chroma < heavy.Chroma);
        // A flat buffer gets no noise reduction from RecommendNr, but RecommendNrForRaw still
        // gives some chroma reduction.
        Assert.Equal((0f, 0f), NoiseEstimator.RecommendNr(flat));
        var (lightChroma, lightLuma) = NoiseEstimator.RecommendNr(light);
        var (heavyChroma, heavyLuma) = NoiseEstimator.RecommendNr(heavy);
        Assert.True(lightChroma < heavyChroma && lightLuma < heavyLuma);
        Assert.True(NoiseEstimator.RecommendNrForRaw(flat).Chroma > 0);
    }

    [Fact]
    public void Compare_candidate_steps_over_the_reference_and_stops_at_the_ends()
    {
        // With the reference at 2, stepping forward from 1 jumps to 3; stepping back from 0, or
        // forward from 4 of 5, leaves the cursor where it is.
        var cursor = new CompareCursor(Reference: 2, Candidate: 1);
        Assert.Equal(3, CompareNavigation.StepCandidate(cursor, 1, 5).Candidate);
        Assert.Equal(cursor with { Candidate = 0 }, CompareNavigation.StepCandidate(cursor, -1, 5));
        Assert.Equal(0, CompareNavigation.StepCandidate(cursor with { Candidate = 0 }, -1, 5).Candidate);
        Assert.Equal(4, CompareNavigation.StepCandidate(new CompareCursor(2, 4), 1, 5).Candidate);
    }
}

/*
 * Checks pure helpers behind the main window: saving and loading the session snapshot with its
 * fallback for the RAW filter, the crop frame's geometry, and the zoom math for fit and for 100 %
 * around a pivot. Only the session test touches the disk, in a temp folder that Dispose removes.
 */
using FlashView.App.Controls;
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Editing;

namespace FlashView.Tests.MainWindow;

public sealed class MainWindowTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-mw-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Session_saved_is_loaded_back_and_a_missing_one_is_fresh()
    {
        var path = Path.Combine(_dir, "session.json");
        // Loading a path with no file gives a fresh snapshot with the tree shown in the grid and
        // recursive scanning on.
        var fresh = SessionStore.Load(path);
        Assert.True(fresh.TreeVisibleInGrid && fresh.Recursive);

        SessionStore.Save(new SessionSnapshot
        {
            LibraryRoot = @"D:\Photos", RootPath = @"D:\Photos\2024", CurrentImagePath = @"D:\Photos\2024\a.jpg",
            TreeVisibleInGrid = false, TreeVisibleInLoupe = true, WindowLeft = 10, WindowWidth = 1200,
            WindowMaximized = true, RawMode = nameof(RawFilterMode.Only), FolderPanelWidth = 300,
        }, path);
        var loaded = SessionStore.Load(path);

        Assert.Equal(@"D:\Photos\2024", loaded.RootPath);
        Assert.Equal(@"D:\Photos\2024\a.jpg", loaded.CurrentImagePath);
        Assert.False(loaded.TreeVisibleInGrid);
        Assert.True(loaded.WindowMaximized);
        Assert.Equal(1200, loaded.WindowWidth);
        Assert.Equal(300, loaded.FolderPanelWidth);
        // RawMode was saved as the enum's name, so ResolveRawMode parses it back.
        Assert.Equal(RawFilterMode.Only, SessionStore.ResolveRawMode(loaded));
    }

    /// <summary>
    /// Without RawMode, HideRaw decides: true gives Hide and false gives Show. A RawMode that is
    /// present wins over HideRaw.
    /// </summary>
    [Theory]
    [InlineData("Show", true, RawFilterMode.Show)]
    [InlineData(null, true, RawFilterMode.Hide)]
    [InlineData(null, false, RawFilterMode.Show)]
    public void Raw_mode_of_an_old_snapshot_falls_back_to_HideRaw(string? rawMode, bool hideRaw, RawFilterMode expected)
        => Assert.Equal(expected, SessionStore.ResolveRawMode(new SessionSnapshot { RawMode = rawMode, HideRaw = hideRaw }));

    /// <summary>
    /// Checks the ratio to six decimals and checks that the frame lies within the image, with 1e-9
    /// allowed for rounding at the far edges.
    /// </summary>
    private static void AssertInside(CropRect r, double w, double h, double aspect)
    {
        Assert.Equal(aspect, r.Width / r.Height, 6);
        Assert.True(r.X >= 0 && r.Y >= 0 && r.X + r.Width <= w + 1e-9 && r.Y + r.Height <= h + 1e-9, r.ToString());
    }

    [Fact]
    public void Crop_frame_keeps_its_ratio_and_stays_inside_the_image()
    {
        // A 3:2 drag past the image's corner, an edge pulled where the frame meets the top, a swap to portrait.
        AssertInside(CropFrame.FromCorners(900, 700, 2000, 2000, 1.5, 1000, 800), 1000, 800, 1.5);
        // Pulling the right grip to 1200 in a 1000 px wide image grows the frame only as far as
        // the ratio and the image allow, and the left edge stays at 400.
        var grown = CropFrame.Resize(new CropRect(400, 50, 300, 200), CropGrip.Right, 1200, 0, 1.5, 1000, 800);
        AssertInside(grown, 1000, 800, 1.5);
        Assert.Equal(400, grown.X);
        // Swap turns a 900×600 landscape frame into a portrait frame of ratio 600/900 that still
        // fits in 1000×800.
        var portrait = CropFrame.Swap(new CropRect(0, 0, 900, 600), 1000, 800);
        AssertInside(portrait, 1000, 800, 600.0 / 900);
        Assert.Equal(600.0 / 900, CropFrame.Aspect(1.5, portrait: true)!.Value, 9);
        // A null aspect, meaning a free crop, stays null. Below, FitAspect on 700×400 at 1.0 keeps
        // the height 400 and the centre x at 350, so the frame starts at 150.
        Assert.Null(CropFrame.Aspect(null, portrait: false));
        // A new ratio is fitted about the frame's centre.
        Assert.Equal(new CropRect(150, 0, 400, 400), CropFrame.FitAspect(new CropRect(0, 0, 700, 400), 1.0));
    }

    [Fact]
    public void Fit_never_enlarges_unless_allowed_and_100_percent_keeps_the_clicked_pixel()
    {
        // Fit takes the smaller of 1000/4000 and 800/3000, which is 0.25.
        Assert.Equal(0.25, ZoomMath.ComputeFitScale(1000, 800, 4000, 3000));
        // 500×400 would fit at 2.0, but without allowUpscale the scale stops at 1.0.
        Assert.Equal(1.0, ZoomMath.ComputeFitScale(1000, 800, 500, 400));
        Assert.Equal(2.0, ZoomMath.ComputeFitScale(1000, 800, 500, 400, allowUpscale: true));

        // Fit at 0.25 shows the image from x = 100; a click at 300 is image pixel 800, still under the pointer at 100 %.
        double px = ZoomMath.ComputeImagePixelAtPivot(300, 100, 0.25);
        // To keep pixel 800 under viewport x 300 at scale 1.0, the scroll offset must be 800 − 300
        // = 500.
        double offset = ZoomMath.ComputeNewScrollOffset(px, 1.0, 300, 1000, 4000)!.Value;
        Assert.Equal(300, px * 1.0 - offset);
    }
}

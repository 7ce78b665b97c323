/*
 * Holds command guards, helpers and nested types for the main view model. The zoom and compare
 * guards return true only in compare mode, and the search guards require a root path. BatchEdit,
 * the snapshot records and the job records hold data in one place for batch and edit work. The
 * file-backed preset and recipe persistence classes turn most read failures into null so callers
 * see nothing to load. Saving presets logs its failures and drops them, but writing a recipe lets
 * exceptions reach the caller.
 */
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Raw;
using FlashView.Infrastructure.Raw;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    private bool CanToggleCompareZoomSync() => IsCompareMode;

    private void ToggleCompareZoomSync() => CompareZoomSync = !CompareZoomSync;

    private bool CanToggleStickyZoom() => IsCompareMode;

    private void ToggleStickyZoom() => StickyZoom = !StickyZoom;

    /// <summary>
    /// The argument is ignored, so the command is enabled for any zoom value whenever compare mode
    /// is on.
    /// </summary>
    private bool CanSetCompareZoomFit(int _) => IsCompareMode;

    private bool CanSetCompareZoomActual(string _) => IsCompareMode;

    private bool CanSetCompareZoomActualHere() => IsCompareMode;

    private bool CanSetCompareZoomActualCheck() => IsCompareMode;

    private void OpenSearch() => Search.Open();

    /// <summary>
    /// A null or empty RootPath disables both search commands.
    /// </summary>
    private bool CanSearchAndOpen() => !string.IsNullOrEmpty(RootPath);

    private bool CanSearchInRoot() => !string.IsNullOrEmpty(RootPath);

    private void FlushSession()
    {
        _exifStore.FlushDirty();
    }

    /// <summary>
    /// Sorting ignores case, which gives a fixed order for batch work. For example, {"b.jpg",
    /// "A.jpg"} becomes ["A.jpg", "b.jpg"].
    /// </summary>
    internal static List<string> BatchTargets(HashSet<string> set) =>
        set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The selection and Previous use case-insensitive keys, matching the comparer that paths use
    /// elsewhere in this class.
    /// </summary>
    private sealed class BatchEdit
    {
        public string Verb = "";
        public HashSet<string> Selection = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ReviewMetadata> Previous = new(StringComparer.OrdinalIgnoreCase);
        public string? FocusPath;
        public Dictionary<string, string>? PreviousRecipes;
    }

    public sealed record EmptyStateRecent(string Name, string Path);

    /// <summary>
    /// This always returns settings, even though the return type is nullable. Brightness feeds
    /// Exposure. Tint, Sharpen and Recover come from prev, or default to 0, 0.5 and true when prev
    /// is null.
    /// </summary>
    private static RawDevelopSettings? LivingRawDevelop(RawDevelopSettings? prev, ref EditGradeSnapshot snap) => new(
        Exposure: (float)snap.Brightness,
        WarmthMired: (float)snap.Warmth,
        Tint: prev?.Tint ?? 0,
        Highlights: (float)snap.Highlights,
        Shadows: (float)snap.Shadows,
        Contrast: (float)snap.Contrast,
        Saturation: (float)snap.Saturation,
        Sharpen: prev?.Sharpen ?? 0.5f,
        Recover: prev?.Recover ?? true);

    private sealed record SpatialJob(double Chroma, double Luma, IReadOnlyList<FlashView.Core.Editing.RedactRegion> Regions, FlashView.Core.Editing.RedactStyle RedactStyle, float RedactStrength, BitmapSource Base, FlashView.Core.Editing.Lut3D? PreLut = null, bool SwapLut = false);

    private sealed record EditGradeSnapshot(string LookName, double Strength, double BwFilter, double Brightness, double Contrast, double Saturation, double Warmth, double Highlights, double Shadows, double NrChroma, double NrLuma, double Sharpen, double Structure, double Vignette);

    private sealed class FilePresetPersistence : IPresetPersistence
    {
        /// <summary>
        /// The path is rebuilt on each access from the app data folder.
        /// </summary>
        private static string PathTo => System.IO.Path.Combine(AppPaths.AppDataDir, "presets.json");

        public string? Load()
        {
            try
            {
                // A missing file and a failed read both give null, so callers can't tell them
                // apart.
                return File.Exists(PathTo) ? File.ReadAllText(PathTo) : null;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Presets lesen fehlgeschlagen", ex);
                return null;
            }
        }

        public void Save(string json)
        {
            try
            {
                AtomicFile.WriteAllText(PathTo, json);
            }
            catch (Exception ex)
            {
                // The failure is only logged, so callers get no sign that the save was lost.
                AppLog.Warn("Presets speichern fehlgeschlagen", ex);
            }
        }
    }

    private sealed class FileRecipePersistence : IRecipePersistence
    {
        public string? Read(string recipePath)
        {
            // Only I/O and access errors become null; any other exception reaches the caller.
            try { return File.Exists(recipePath) ? File.ReadAllText(recipePath) : null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public void Write(string recipePath, string json) => AtomicFile.WriteAllText(recipePath, json);

        public void Delete(string path)
        {
            // The file goes to the recycle bin first. If Send returns false, it is deleted
            // permanently, and I/O or access errors are ignored.
            try { if (File.Exists(path)) { if (!FlashView.App.Services.RecycleBin.Send(path)) File.Delete(path); } }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public bool FileExists(string path) => File.Exists(path);
    }

    private sealed partial record LivingEditJob(ImageEntry Entry, EditRecipe Recipe, string RecipePath, string TargetPath, bool RecipeExisted, FlashView.Core.Editing.Lut3D? Lut, BitmapSource? FullDecode, ReviewMetadata Review, FlashView.Infrastructure.Raw.RawEditSession? RawSession);
}

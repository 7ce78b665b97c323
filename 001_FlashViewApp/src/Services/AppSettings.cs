using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using FlashView.Core.Navigation;

namespace FlashView.App.Services;

/// <summary>
/// The user's settings, kept as settings.json in the app data folder. <see cref="Save"/> writes
/// back where <see cref="Load"/> read; a settings object made with <c>new</c> (a working copy, the
/// view model's test constructor) is not written anywhere.
/// </summary>
public sealed class AppSettings
{
    private const int MruMax = 10;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Thumbnail edges in pixels: Performance, Standard (the default), Hi-Res.</summary>
    public static int[] SupportedThumbEdges { get; } = [320, 480, 640];

    private string? _path;

    /// <summary>Where the caches (thumbnails, ratings, EXIF) live; null = the local app data folder.</summary>
    public string? CacheBasePath { get; set; }

    /// <summary>The caches' folder while no path is set: FlashView in the local app data folder.</summary>
    public static string DefaultCacheBase => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FlashView");

    [JsonIgnore]
    public string ResolvedCacheBase => string.IsNullOrWhiteSpace(CacheBasePath) ? DefaultCacheBase : CacheBasePath;

    /// <summary>0 = as many as fit.</summary>
    public int GridColumns { get; set; }
    public bool SingleWindow { get; set; }
    public CloudThumbnailMode CloudMode { get; set; }
    public int CloudPreviewCount { get; set; } = 4;
    public bool AutoDownloadAllCloud { get; set; }
    public SortMode DefaultSortMode { get; set; }
    /// <summary>On: the depth box groups the grid by year and shoot folders (depth 0 is flat).</summary>
    public bool DefaultGroupByShoot { get; set; } = true;
    public int DefaultShootDepth { get; set; } = 1;
    public int SlideshowIntervalSeconds { get; set; } = 4;

    /// <summary>German label names for a German UI, as the review store assumes without a setting.</summary>
    public ColorLabelFormat ColorLabelFormat { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
        ? ColorLabelFormat.LightroomLocalized : ColorLabelFormat.UniversalEnglish;

    public int ThumbEdge { get; set; } = SupportedThumbEdges[1];
    public bool ExifEnabled { get; set; }
    public CompareCandidateSide CompareCandidateSide { get; set; }
    public bool CompareZoomSync { get; set; }
    public bool OnboardingSeen { get; set; }

    /// <summary>The edit tool open when edit mode was left: 0 none, 1 crop, 2 straighten, 3 redact.</summary>
    public int EditLastTool { get; set; }
    public bool EditAdjustOpen { get; set; }
    public int EditRedactStyle { get; set; }
    public double EditRedactStrength { get; set; } = 0.5;

    public int ExportJpegQuality { get; set; } = 92;
    public int ExportLongEdge { get; set; } = 2048;
    public bool ExportResize { get; set; }
    /// <summary>An <see cref="ExportNaming"/> as int.</summary>
    public int ExportNamingMode { get; set; }
    public string ExportPrefix { get; set; } = "";
    /// <summary>Most recent first.</summary>
    public List<string> ExportTargets { get; set; } = [];
    /// <summary>Most recent first.</summary>
    public List<string> CopyTargets { get; set; } = [];
    /// <summary>Library roots opened, most recent first.</summary>
    public List<string> RecentRoots { get; set; } = [];
    public bool CopyVerify { get; set; } = true;

    /// <summary>The card import's last choices; destinations most recent first.</summary>
    public List<string> ImportTargets { get; set; } = [];
    public bool ImportNestYear { get; set; } = true;
    public bool ImportNestDate { get; set; } = true;
    public bool ImportSplitByDay { get; set; }
    public int ImportDayStartHour { get; set; }
    public bool ImportRenameFiles { get; set; }
    public string ImportRenamePattern { get; set; } = "{YYYY}{MM}{DD}_{filename}";
    public bool ImportVerify { get; set; } = true;
    public bool ImportEject { get; set; }

    public bool SecondaryDisplayActive { get; set; }
    public double? ExifPanelRightOffset { get; set; }
    public double? ExifPanelTopOffset { get; set; }

    /// <summary>Editor exes the user added beside the ones found installed.</summary>
    public List<string> ExternalEditorPaths { get; set; } = [];

    [JsonIgnore]
    public IReadOnlyList<string> EffectiveExternalEditorPaths => ExternalEditorPaths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

    /// <summary>Per library root, keyed by the root's path (case-insensitive).</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, RootPrefs> RootPrefs { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static AppSettings Load() => Load(Path.Combine(AppPaths.AppDataDir, "settings.json"));

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    internal static AppSettings Load(string path)
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(path)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Settings not readable, defaults used ({path})", ex);
        }
        settings ??= new AppSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        if (_path is null) return;
        try
        {
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(this, JsonOpts));
        }
        catch (Exception ex)
        {
            AppLog.Error($"Settings not saved ({_path})", ex);
        }
    }

    public void TouchExportTarget(string path) => Touch(ExportTargets, path);

    public void TouchCopyTarget(string path) => Touch(CopyTargets, path);

    public void TouchImportTarget(string path) => Touch(ImportTargets, path);

    public void TouchRecentRoot(string path) => Touch(RecentRoots, path);

    /// <summary>Never null: a root without saved prefs gets empty ones.</summary>
    public RootPrefs GetPrefsForRoot(string rootPath)
        => RootPrefs.TryGetValue(rootPath, out RootPrefs? prefs) ? prefs : new RootPrefs();

    /// <summary>Null forgets the root.</summary>
    public void SetPrefsForRoot(string rootPath, RootPrefs? prefs)
    {
        if (prefs is null) RootPrefs.Remove(rootPath);
        else RootPrefs[rootPath] = prefs;
    }

    /// <summary>Moves the path to the front of the list, once, and keeps the newest ten.</summary>
    private static void Touch(List<string> mru, string path)
    {
        mru.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        mru.Insert(0, path);
        if (mru.Count > MruMax) mru.RemoveRange(MruMax, mru.Count - MruMax);
    }
}

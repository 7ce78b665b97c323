/*
 * Holds the main view model's state: service handles, cancellation sources, caches and
 * edit-session values that its other methods share, plus two constructors that build or accept
 * collaborators and pass them to Init. The public constructor loads AppSettings, wires the
 * onboarding, slideshow, grid-selection and root-prefs objects to this instance, creates ratings
 * and thumbnail caches under the resolved cache base, and hands concrete decoder, clipboard,
 * review and EXIF implementations to Init. The internal constructor takes those collaborators from
 * its caller and uses fresh default settings. Folder listings are cached per path and recursion
 * flag in _folderCache, and InvalidateFolderCachePaths removes deleted files from those cached
 * lists.
 */
using FlashView.App.Controls;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Imaging;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Clipboard;
using FlashView.Infrastructure.Imaging;
using FlashView.Infrastructure.FileSystem;
using FlashView.Infrastructure.Raw;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PresentationApplication = System.Windows.Application;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
	private Dispatcher _dispatcher;

	private IIncrementalScanner _incrementalScanner;

	private IClipboardService _clipboard;

	private IReviewSink _reviews;

	private IImageDecoder _decoder;

	private ImageDecodePipeline _preloader;

	private ThumbnailCache _thumbnails;

	private ThumbCache _thumbCache;

	private RatingsCache _ratingsCache;

	private IExifReader _exifReader;

	private CancellationTokenSource _exifCts;

	private CancellationTokenSource _scanCts;

	private int _queuedBatches;

	internal const int BatchConfirmThreshold = 100;

	internal const int BatchProgressThreshold = 500;

	internal const int BatchChunkSize = 500;

	private const int UndoStackCapacity = 10;

	internal Task _rescanTask;

	private bool _ephemeralSession;

	private bool _rootPrefsFlushedForSwitch;

	private RawFilterMode? _shellOpenRawModeOriginal;

	private int _libraryRootSeq;

	private FolderNode _selectedFolder;

	private bool _treePanelVisibleInLoupe;

	private bool _isHelpVisible;

	private bool _isSecondaryDisplayActive;

	private ThumbItem _gridSelection;

	private CancellationTokenSource _exportCts;

	private bool _isExporting;

	private CancellationTokenSource _copyCts;

	private bool _isCopying;

	private CancellationTokenSource _importCts;

	private bool _isImporting;

	private DispatcherTimer _importPopInTimer;

	private int _gridColumns;

	private bool _isGridMode;

	private CancellationTokenSource _cloudPreviewCts;

	private bool _quietRebuild;

	private string _firstVisibleGridPath;

	private ExifData _currentExif;

	private HistogramData _currentHistogram;

	/// <summary>
	/// Nullable tuple pairing a bitmap with a LUT. Null means no pair is waiting.
	/// </summary>
	private (BitmapSource, Lut3D)? _histogramPending;

	private bool _histogramPumpRunning;

	private CompareCursor? _compare;

	private string _referenceImagePath;

	private CancellationTokenSource _referenceCts;

	private bool _candidateOnLeft;

	private BitmapSource _referenceImage;

	private bool _autoAdvanceEnabled;

	private bool _isRatingBarHovered;

	private string _rootPath;

	private bool _applyingPrefs;

	private SortMode _sortMode;

	private bool _isSortPopupOpen;

	private ExifStore _exifStore;

	private int _exifSettleApplies;

	private int _exifFacetsRefreshSeq;

	private int _exifEntriesGen;

	private int _recentOpenSeq;

	private BitmapSource _currentImage;

	private bool _skipHistogramOnNextImageChange;

	private const int LoadingOverlayDelayMs = 500;

	private bool _isLoading;

	private bool _loadingOverlayVisible;

	private bool _isDecodeFailed;

	private bool _isCodecMissing;

	private const int GridPruneResetThreshold = 50;

	private CancellationTokenSource _filterCts;

	private CancellationTokenSource _refreshCts;

	internal const int RatingPrefetchMinEntries = 500;

	internal const int InstantDisplayMatchesThreshold = 100;

	private bool _exifSettleApplyPending;

	internal const int ProgressiveFirstPaintCount = 500;

	private long _navStartTicks;

	private string _navStartPath;

	private const int NavThrottleSafetyMs = 1000;

	private const int BurstNavIntervalMs = 100;

	private long _lastNavigateTicks;

	private DispatcherTimer _burstSharpTimer;

	private Action _burstSharpApply;

	private string _stagePath;

	private bool _isEditMode;

	private ICommand _toggleEditCommand;

	private BitmapSource _geomSource;

	private CropRect? _cropN;

	private BitmapSource _rotatedCache;

	private BitmapSource _rotatedCacheSource;

	private BitmapSource _preCommitImage;

	private bool _hasUnsavedEdit;

	private bool _redactSavedByExport;

	private (string, BitmapSource)? _editFullDecode;

	private BitmapSource _beforePreviewStash;

	private BitmapSource _beforePreviewShown;

	private bool _beforePreviewActive;

	private bool _beforePreviewChangesResolution;

	private bool _editCopyRunning;

	private string _editStatusText;

	private DispatcherTimer _editStatusTimer;

	private bool _editNeedsFileRescan;

	private bool _isEditStraightenActive;

	private double _straightenAngle;

	private bool _straightenLive;

	private double _straightenBakedAngle;

	private List<EditLookChoice> _editLooks;

	private int _editLookIndex;

	private double _editBwFilter;

	private double _editBrightness;

	private double _editContrast;

	private double _editSaturation;

	private double _editWarmth;

	private double _editHighlights;

	private double _editShadows;

	private double _editVignette;

	private Lut3D _editComposedLut;

	private bool _awaitsSourceDecode;

	private RawEditSession _rawSession;

	private bool _isRawEdit;

	private BitmapSource _rawBeforeImage;

	private double _editTint;

	private string _rawFallbackNoticeFolder;

	private Lut3D _rawTailLut;

	private bool _rawTailBakedIntoView;

	private Lut3D _rawLookOnlyLut;

	private Lut3D _rawTailLookLut;

	private double _editNrChroma;

	private double _editNrLuma;

	private const float SharpenRadiusFrac = 0.0008f;

	private const float StructureRadiusFrac = 0.005f;

	private const float SharpenAmountMax = 1.2f;

	private const float StructureAmountMax = 1f;

	public const double RawDefaultSharpen = 0.4;

	public const double RawDefaultStructure = 0.2;

	private double _editSharpen;

	private double _editStructure;

	private BitmapSource _nrBaseImage;

	private SpatialJob _nrPending;

	private bool _nrPumpRunning;

	private EditGradeSnapshot _gradeClipboard;

	private IPresetPersistence _presetPersistence;

	private IReadOnlyList<EditPreset> _presets;

	private bool _isNamingPreset;

	private bool _gradeClipboardIsRemoval;

	private bool _isEditCropActive;

	private CropRect? _editCropRect;

	private int _editCropRefWidth;

	private int _editCropRefHeight;

	private bool _isEditRedactActive;

	private bool _isEditAdjustActive;

	private PsdFolderWatcher _psdWatcher;

	private IReadOnlyList<ExternalEditor> _externalEditors;

	private ICommand _editExternallyCommand;

	private string _ownHandoverPath;

	private DateTime _ownHandoverStamp;

	private bool _recipeExistedOnEnter;

	private string _recipeBaseline;

	private bool? _unsavedEditChanges;

	private bool _editReturnToGrid;

	private string _leftoverLookPath;

	public FilterViewModel Filter { get; private set; }

	public SearchViewModel Search { get; private set; }

	/// <summary>
	/// Builds the _folderCache key so the same folder gets separate entries for flat and recursive
	/// listings. For example, "C:\Photos" stays "C:\Photos" when not recursive and becomes
	/// "C:\Photos|R" when recursive. Lookups ignore case because the dictionary uses
	/// OrdinalIgnoreCase.
	/// </summary>
	private static string FolderCacheKey(string path, bool recursive)
	{
		if (!recursive)
		{
			return path;
		}
		return path + "|R";
	}

	private void InvalidateFolderCachePaths(HashSet<string> deleted)
	{
		// Collects the parent folder of each deleted file, ignoring case. A path with no directory
		// part maps to "" rather than null.
		HashSet<string> dirs = new HashSet<string>(deleted.Select((string p) => Path.GetDirectoryName(p) ?? ""), StringComparer.OrdinalIgnoreCase);
		// Enumerating a ConcurrentDictionary does not throw if entries are added or removed during
		// the loop.
		foreach (KeyValuePair<string, List<ImageEntry>> kv in _folderCache)
		{
			// Recursive keys are recognised only by the exact, case-sensitive "|R" suffix that
			// FolderCacheKey appends.
			bool wasRecursive = kv.Key.EndsWith("|R", StringComparison.Ordinal);
			// Strips the two-character suffix, so "C:\Photos|R" yields the root "C:\Photos".
			string root = ((!wasRecursive) ? kv.Key : kv.Key[..^2]);
			// A recursive listing is affected when any deleted file's folder starts with its root,
			// so a file in "C:\Photos\2020" touches "C:\Photos|R". A flat listing is affected only
			// when a folder matches exactly. A broad prefix match costs only the scan below,
			// because that scan removes exact deleted paths.
			if (wasRecursive ? dirs.Any((string d) => d.StartsWith(root, StringComparison.OrdinalIgnoreCase)) : dirs.Contains(root))
			{
				// Edits the cached list in place. Only entries whose Path is in the deleted set,
				// compared with that set's own comparer, are dropped.
				kv.Value.RemoveAll((ImageEntry e) => deleted.Contains(e.Path));
			}
		}
	}

	/// <summary>
	/// Has no backing field. Reads and writes go straight to the decode pipeline, so _preloader
	/// must already be assigned.
	/// </summary>
	public int ScreenFitWidth
	{
		get
		{
			return _preloader.MaxDecodeDimensionPx;
		}
		set
		{
			_preloader.MaxDecodeDimensionPx = value;
		}
	}

	/// <summary>
	/// Read live from the pipeline on every access. No change notification is raised here.
	/// </summary>
	public int PreviewCacheCount => _preloader.PreviewCacheCount;

	public int FullResCacheCount => _preloader.SourceCacheCount;

	private readonly List<ImageEntry> _entries = new List<ImageEntry>();

	/// <summary>
	/// Starts as a navigator over an empty array at index 0, so _nav is never null before the first
	/// folder loads.
	/// </summary>
	private ImageNavigator _nav = new ImageNavigator(Array.Empty<ImageEntry>(), 0);

	private List<ImageEntry> _filtered = new List<ImageEntry>();

	private readonly HashSet<string> _deletedDuringScan = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Keyed by FolderCacheKey, so one folder can hold both a flat and a recursive listing.
	/// </summary>
	internal readonly ConcurrentDictionary<string, List<ImageEntry>> _folderCache = new ConcurrentDictionary<string, List<ImageEntry>>(System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Starts true, so the grid counts as stale before any build has happened.
	/// </summary>
	private bool _gridDirty = true;

	/// <summary>
	/// An initial and maximum count of 1 admits a single holder at a time.
	/// </summary>
	private readonly SemaphoreSlim _batchGate = new SemaphoreSlim(1, 1);

	private readonly LinkedList<BatchEdit> _undoStack = new LinkedList<BatchEdit>();

	public ObservableCollection<FolderNode> FolderRoots { get; } = new ObservableCollection<FolderNode>();

	/// <summary>
	/// Uses an 80 ms delay.
	/// </summary>
	private readonly Debouncer _folderDebounce = new Debouncer(TimeSpan.FromMilliseconds(80.0), "folder-load");

	public ObservableCollection<BreadcrumbSegment> Breadcrumbs { get; } = new ObservableCollection<BreadcrumbSegment>();

	public AppSettings Settings { get; }

	private bool _treePanelVisibleInGrid = true;

	private bool _isFolderPanelVisible = true;

	private readonly Debouncer _secondaryDisplayDebounce = new Debouncer(TimeSpan.FromMilliseconds(100.0), "secondary-stage1");

	private ReviewMetadata _currentReview = new ReviewMetadata();

	private readonly object _histogramPumpGate = new object();

	private ReviewMetadata _referenceReview = new ReviewMetadata();

	private readonly Debouncer _cloudClickDebounce = new Debouncer(TimeSpan.FromMilliseconds(150.0), "cloud-click-load");

	private bool _recursive = true;

	/// <summary>
	/// -1 lies outside the range of any non-negative version or count.
	/// </summary>
	private int _exifSettledVersion = -1;

	private (int entries, int statuses) _exifFacetsBuilt = (entries: -1, statuses: -1);

	private int _shootDepth = 1;

	/// <summary>
	/// Resolved once, when the instance is constructed.
	/// </summary>
	public string MyPicturesPath { get; } = ResolveMyPictures();

	private IReadOnlyList<EmptyStateRecent> _recentRootsForEmpty = Array.Empty<EmptyStateRecent>();

	private string _statusLeft = "Ready.";

	private string _statusRight = "";

	private string _statusWriteError = "";

	private readonly HashSet<string> _xmpWriteFailures = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Uses the same 500 ms delay that LoadingOverlayDelayMs defines.
	/// </summary>
	private readonly Debouncer _loadingOverlayDelay = new Debouncer(TimeSpan.FromMilliseconds(LoadingOverlayDelayMs), "loading-overlay");

	internal readonly ConcurrentDictionary<string, DateTime> _libraryPrefetchedAt = new ConcurrentDictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase);

	private readonly Debouncer _scannerResumeDebounce = new Debouncer(TimeSpan.FromMilliseconds(200.0), "scanner-resume");

	private readonly Debouncer _cr3SharpenDebounce = new Debouncer(TimeSpan.FromMilliseconds(350.0), "cr3-sharpen");

	/// <summary>
	/// NaN compares unequal to every value, including itself. Any equality test against a real
	/// angle fails until the field is assigned.
	/// </summary>
	private double _rotatedCacheAngle = double.NaN;

	private readonly HashSet<string> _editTouchedPaths = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

	private bool _editStatusIsError = true;

	/// <summary>
	/// Starts at full strength, 1.0.
	/// </summary>
	private double _editLookStrength = 1.0;

	private List<RedactRegion> _redactRegions = new List<RedactRegion>();

	private RedactStyle _redactStyle = RedactStyle.Blur;

	private double _redactStrength = 0.5;

	private readonly object _nrPumpGate = new object();

	public ObservableCollection<string> EditPresetNames { get; } = new ObservableCollection<string>();

	public ObservableCollection<string> EditStyleChoices { get; } = new ObservableCollection<string>();

	private string _presetNameDraft = "";

	private bool _editOptionsReserveWidth = true;

	private IRecipePersistence _recipeStore = new FileRecipePersistence();

	private int _editSourceOrientation = 1;

	private IReadOnlyDictionary<string, RenderRef> _rendersBySource = new Dictionary<string, RenderRef>();

	public MainViewModel(Dispatcher dispatcher)
	{
		// Settings are loaded first because every service built below receives them.
		Settings = AppSettings.Load();
		// The skip flag must be applied before OnboardingViewModel is constructed, since that
		// object is given these same Settings. Only the exact value "1" counts.
		if (Environment.GetEnvironmentVariable("FLASHVIEW_SKIP_ONBOARDING") == "1")
		{
			Settings.OnboardingSeen = true;
		}
		Onboarding = new OnboardingViewModel(Settings);
		Slideshow = new SlideshowController(this);
		Selection = new GridSelectionModel(this);
		// Selection changes are routed to OnSelectionChanged from the moment Selection exists.
		Selection.Changed += OnSelectionChanged;
		string cacheBase = Settings.ResolvedCacheBase;
		SystemClock clock = new SystemClock();
		SystemInfo sys = new SystemInfo();
		// Wraps the WPF dispatcher in an adapter. Init receives both the raw dispatcher and the
		// adapter.
		WpfDispatcher dispatcherAdapter = new WpfDispatcher(dispatcher);
		RootPrefs = new RootPrefsService(this, Settings);
		// The ratings cache and the thumbnail cache share the same cache base folder. The
		// thumbnail cache is also sized by Settings.ThumbEdge.
		RatingsCache cache = new RatingsCache(cacheBase, clock);
		ThumbCache thumbUiCache = new ThumbCache(cacheBase, Settings.ThumbEdge);
		// A single decoder instance is shared by the clipboard service and Init.
		WicJpegDecoder decoder = new WicJpegDecoder();
		// The review store reads Settings.ColorLabelFormat through a lambda, so each call sees the
		// current value rather than the value at construction time. No incremental scanner is
		// supplied here; null is passed in that position.
		Init(dispatcher, dispatcherAdapter, clock, sys, new FolderScanner(), new ClipboardService(dispatcher, decoder), decoder, new XmpReviewStore(cache, clock, () => Settings.ColorLabelFormat), thumbUiCache, cache, new ExifReader(), null);
		// Read from Settings after Init has run.
		_gridColumns = Settings.GridColumns;
		NotifyEmptyStateRecentsChanged();
	}

	internal MainViewModel(Dispatcher dispatcher, IFolderScanner scanner, IClipboardService clipboard, IImageDecoder decoder, IReviewSink reviews, ThumbCache thumbCache, RatingsCache? ratingsCache = null, IExifReader? exifReader = null, IIncrementalScanner? incrementalScanner = null, IPresetPersistence? presetPersistence = null)
	{
		// Uses default settings instead of AppSettings.Load, so nothing is read from the saved
		// settings file.
		Settings = new AppSettings();
		// Assigned before Init runs. The value may be null when the caller omits it.
		_presetPersistence = presetPersistence;
		Onboarding = new OnboardingViewModel(Settings);
		Slideshow = new SlideshowController(this);
		Selection = new GridSelectionModel(this);
		Selection.Changed += OnSelectionChanged;
		SystemClock clock = new SystemClock();
		SystemInfo sys = new SystemInfo();
		WpfDispatcher dispatcherAdapter = new WpfDispatcher(dispatcher);
		RootPrefs = new RootPrefsService(this, Settings);
		// Missing EXIF readers default to a new ExifReader. A missing incremental scanner defaults
		// to an adapter that wraps the given scanner. The ratings cache is passed through
		// unchanged, even when it is null. Unlike the public constructor, this one neither sets
		// _gridColumns nor refreshes the empty-state recents.
		Init(dispatcher, dispatcherAdapter, clock, sys, scanner, clipboard, decoder, reviews, thumbCache, ratingsCache, exifReader ?? new ExifReader(), incrementalScanner ?? new IncrementalScannerAdapter(scanner));
	}
}

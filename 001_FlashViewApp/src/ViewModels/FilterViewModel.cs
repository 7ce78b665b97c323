/*
 * Holds the toolbar filter state for an image list and decides, entry by entry, whether each image
 * passes. The filters are a star rating with a comparison mode, one color label, pick and reject,
 * a name query or edit preset, raw visibility, a date range and EXIF facets. Most state changes
 * end in Changed, which raises the summary flags IsActive, HasNonRawFilter and IsNarrowed and then
 * calls the onChanged callback given to the constructor, so the owner can run Matches again over
 * its entries. Matches checks raw, date, EXIF and name first, and asks the review sink for cached
 * metadata only when a rating, color, pick or reject filter needs it. ExifLookup and ExifUiEnabled
 * are assigned after construction; while ExifLookup is unset, every EXIF value counts as missing.
 */
using System.Collections.Generic;
using System.Windows.Input;
using FlashView.App.Localization;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.App.ViewModels;

/// <summary>State + logic for the toolbar filters.</summary>
public sealed class FilterViewModel : ViewModelBase
{
    /// <summary>
    /// Source of cached review metadata, read only in Matches and only when NeedsReviewData is
    /// true.
    /// </summary>
    private readonly IReviewSink _reviews;
    /// <summary>
    /// Called synchronously at the end of every Changed(), after the summary property notifications
    /// have been raised.
    /// </summary>
    private readonly System.Action _onChanged;

    // EXIF property filter (popup in the filter bar). Empty = no filter. Matched in Matches.
    private readonly StringFacet[] _exifFacets;

    /// <summary>
    /// Popup open state only; toggling it raises a property change but never re-runs the filter.
    /// </summary>
    private bool _isExifPopupOpen;

    public FilterViewModel(IReviewSink reviews, System.Action onChanged)
    {
        _reviews = reviews;
        _onChanged = onChanged;

        // Enum.Parse is case-sensitive and throws on an unknown name, so the command parameter
        // must be an exact RatingMode member name.
        SetRatingModeCommand = new RelayCommand<string>(s => RatingMode = System.Enum.Parse<RatingMode>(s!));
        ToggleStarCommand = new RelayCommand<int>(ToggleStar);
        ToggleColorCommand = new RelayCommand<string>(ToggleColor);
        TogglePickCommand = new RelayCommand(() => OnlyPicked = !OnlyPicked);
        // Cycles Off → Only → Hide → Off; assigning RejectMode raises its dependent notifications
        // and calls Changed.
        ToggleRejectCommand = new RelayCommand(() => RejectMode = RejectMode switch
        {
            RejectFilterMode.Off => RejectFilterMode.Only,
            RejectFilterMode.Only => RejectFilterMode.Hide,
            _ => RejectFilterMode.Off,
        });
        ClearCommand = new RelayCommand(Clear);
        ToggleNameFilterCommand = new RelayCommand(ToggleNameFilter);
        // Cycles Show → Hide → Only → Show; the RawMode setter does the notifying and
        // re-filtering.
        ToggleRawFilterCommand = new RelayCommand(() => RawMode = RawMode switch
        {
            RawFilterMode.Show => RawFilterMode.Hide,
            RawFilterMode.Hide => RawFilterMode.Only,
            _ => RawFilterMode.Show,
        });
        SetDatePresetCommand = new RelayCommand<string>(SetDatePreset);
        ResetDateCommand = new RelayCommand(ResetDate);
        ToggleDatePopupCommand = new RelayCommand(() => IsDatePopupOpen = !IsDatePopupOpen);
        ToggleExifPopupCommand = new RelayCommand(() =>
        {
            // A null ExifUiEnabled yields null, not false, so the popup may open; only an explicit
            // false blocks it, and then it also blocks closing.
            if (ExifUiEnabled?.Invoke() == false) return; // EXIF can't be read here
            IsExifPopupOpen = !IsExifPopupOpen;
        });
        ResetExifCommand = new RelayCommand(ResetExifSelections);

        // Every facet reports selection changes through ExifFacetChanged, so a pick in any facet
        // refreshes the label and re-filters.
        Camera = new StringFacet(ExifFacetChanged);
        Lens = new StringFacet(ExifFacetChanged);
        Artist = new StringFacet(ExifFacetChanged);
        Iso = new ValueFacet(ExifFacetFormats.Iso, ExifFacetChanged);
        Aperture = new ValueFacet(ExifFacetFormats.Aperture, ExifFacetChanged);
        Shutter = new ValueFacet(ExifFacetFormats.Shutter, ExifFacetChanged);
        Focal = new ValueFacet(ExifFacetFormats.Focal, ExifFacetChanged);
        // The array order is the order of parts in ExifFilterLabel and the set that HasExifFilter
        // and the reset methods walk.
        _exifFacets = [Camera, Lens, Artist, Iso, Aperture, Shutter, Focal];
    }

    /// <summary>EXIF of an entry (null = not known). Set once at wiring.</summary>
    public System.Func<ImageEntry, ExifValues?>? ExifLookup { get; set; }

    /// <summary>Whether the EXIF filter can be used right now.</summary>
    public System.Func<bool>? ExifUiEnabled { get; set; }

    public StringFacet Camera { get; }
    public StringFacet Lens { get; }
    public StringFacet Artist { get; }
    public ValueFacet Iso { get; }
    public ValueFacet Aperture { get; }
    public ValueFacet Shutter { get; }
    public ValueFacet Focal { get; }

    /// <summary>
    /// Recomputed on every read with no cache, which is why NotifyExifFlags must be raised whenever
    /// a facet changes.
    /// </summary>
    public bool HasExifFilter
    {
        get
        {
            foreach (var facet in _exifFacets)
                if (facet.HasSelection) return true; return false;
        }
    }

    /// <summary>Short summary shown on the toolbar button (the selected values joined by " · ").</summary>
    public string ExifFilterLabel
    {
        get
        {
            var parts = new List<string>();
            foreach (var facet in _exifFacets)
                if (facet.Selected is { } value) parts.Add(facet == Iso ? "ISO " + value : value);
            // The example above yields "X · ISO 400"; with no selection the button shows the
            // localized EXIF tooltip text instead.
            return parts.Count == 0 ? L.S.Filter_ExifTooltip : string.Join(" · ", parts);
        }
    }

    public bool IsExifPopupOpen
    {
        get => _isExifPopupOpen;
        set => Set(ref _isExifPopupOpen, value);
    }

    /// <summary>
    /// Raises only the two derived EXIF properties; callers that must re-filter add Changed
    /// themselves.
    /// </summary>
    private void NotifyExifFlags()
    {
        OnChanged(nameof(HasExifFilter));
        OnChanged(nameof(ExifFilterLabel));
    }

    /// <summary>A facet's selection changed: update the filter and re-match.</summary>
    private void ExifFacetChanged()
    {
        // Flags are raised before Changed so the label is current when the owner reacts to the
        // callback.
        NotifyExifFlags();
        Changed();
    }

    /// <summary>"Reset" in the popup: clear the selections.</summary>
    private void ResetExifSelections()
    {
        // Captured before the reset so that a Reset click with nothing selected triggers neither
        // notifications nor a re-match.
        bool hadSelection = HasExifFilter;
        ResetExifSelectionsCore();
        if (hadSelection) ExifFacetChanged();
    }

    private void ResetExifSelectionsCore()
    {
        // Uses ResetSelection without notifying, so Clear can batch this with its other resets and
        // raise one Changed.
        foreach (var facet in _exifFacets) facet.ResetSelection();
    }

    /// <summary>Drops the EXIF filter entirely.</summary>
    public void ClearExifFacets()
    {
        // Uses facet.Clear rather than ResetSelection, closes the popup and raises the EXIF flags,
        // but calls neither Changed nor the owner callback.
        foreach (var facet in _exifFacets) facet.Clear();
        IsExifPopupOpen = false;
        NotifyExifFlags();
    }

    public ICommand SetRatingModeCommand { get; }
    public ICommand ToggleStarCommand { get; }
    public ICommand ToggleColorCommand { get; }
    public ICommand TogglePickCommand { get; }
    public ICommand ToggleRejectCommand { get; }
    public ICommand ToggleNameFilterCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ToggleRawFilterCommand { get; }
    public ICommand SetDatePresetCommand { get; }
    public ICommand ResetDateCommand { get; }
    public ICommand ToggleExifPopupCommand { get; }
    public ICommand ResetExifCommand { get; }
    public ICommand ToggleDatePopupCommand { get; }

    private RatingMode _ratingMode;

    /// <summary>How the star selection is interpreted (4★ / 4★+ / 4★−).</summary>
    public RatingMode RatingMode
    {
        get => _ratingMode;
        set
        {
            // Set's result gates the work, so the mode flags and the re-filter run only when the
            // mode really changes.
            if (Set(ref _ratingMode, value))
            {
                NotifyModeFlags();
                Changed();
            }
        }
    }

    /// <summary>
    /// Three mutually exclusive flags for radio-style binding; NotifyModeFlags raises all three
    /// together.
    /// </summary>
    public bool ModeAtLeast => RatingMode == RatingMode.AtLeast;
    public bool ModeExact => RatingMode == RatingMode.Exact;
    public bool ModeAtMost => RatingMode == RatingMode.AtMost;

    private void NotifyModeFlags()
    {
        OnChanged(nameof(ModeAtLeast));
        OnChanged(nameof(ModeExact));
        OnChanged(nameof(ModeAtMost));
    }

    /// <summary>The picked star bucket <c>0–5</c>; <c>null</c> = no star filter.</summary>
    private int? _selectedStar;
    /// <summary>
    /// Private setter: only ToggleStar and Clear change it, and neither relies on the setter to
    /// call Changed.
    /// </summary>
    public int? SelectedStar
    {
        get => _selectedStar;
        private set
        {
            if (Set(ref _selectedStar, value))
                NotifyStarFlags();
        }
    }

    /// <summary>
    /// One flag per bucket 0–5; at most one is true at a time.
    /// </summary>
    public bool Star0Active => SelectedStar == 0;
    public bool Star1Active => SelectedStar == 1;
    public bool Star2Active => SelectedStar == 2;
    public bool Star3Active => SelectedStar == 3;
    public bool Star4Active => SelectedStar == 4;
    public bool Star5Active => SelectedStar == 5;

    private void NotifyStarFlags()
    {
        OnChanged(nameof(Star0Active));
        OnChanged(nameof(Star1Active));
        OnChanged(nameof(Star2Active));
        OnChanged(nameof(Star3Active));
        OnChanged(nameof(Star4Active));
        OnChanged(nameof(Star5Active));
    }

    /// <summary>
    /// Case-insensitive, so "red" from a command or review matches; the *Active flags test the
    /// capitalized names. ToggleColor keeps at most one entry.
    /// </summary>
    private readonly HashSet<string> _colors = new(System.StringComparer.OrdinalIgnoreCase);

    public bool RedActive => _colors.Contains("Red");
    public bool YellowActive => _colors.Contains("Yellow");
    public bool GreenActive => _colors.Contains("Green");
    public bool BlueActive => _colors.Contains("Blue");
    public bool PurpleActive => _colors.Contains("Purple");

    private bool _onlyPicked;
    public bool OnlyPicked
    {
        get => _onlyPicked;
        set
        {
            // Re-filters only when the value actually changes.
            if (Set(ref _onlyPicked, value))
                Changed();
        }
    }

    private RejectFilterMode _rejectMode;
    public RejectFilterMode RejectMode
    {
        get => _rejectMode;
        set
        {
            // Compared by hand instead of Set because four derived properties must be notified
            // with it.
            if (_rejectMode == value) return;
            _rejectMode = value;
            OnChanged(nameof(RejectMode));
            OnChanged(nameof(OnlyRejected));
            OnChanged(nameof(HideRejected));
            OnChanged(nameof(RejectTooltip));
            Changed();
        }
    }

    public bool OnlyRejected
    {
        get => _rejectMode == RejectFilterMode.Only;
        set
        {
            // Setting false clears the mode only when it is Only; while Hide is active,
            // OnlyRejected = false leaves Hide in place.
            if (value) RejectMode = RejectFilterMode.Only;
            else if (_rejectMode == RejectFilterMode.Only) RejectMode = RejectFilterMode.Off;
        }
    }

    /// <summary>Hide-rejected checkbox in the filter panel — mirror of <see cref="OnlyRejected"/>.</summary>
    public bool HideRejected
    {
        get => _rejectMode == RejectFilterMode.Hide;
        set
        {
            // Mirror rule: false turns the mode Off only from Hide, never from Only.
            if (value) RejectMode = RejectFilterMode.Hide;
            else if (_rejectMode == RejectFilterMode.Hide) RejectMode = RejectFilterMode.Off;
        }
    }

    public string RejectTooltip => _rejectMode switch
    {
        RejectFilterMode.Only => L.S.Filter_RejectTooltip_Only,
        RejectFilterMode.Hide => L.S.Filter_RejectTooltip_Hide,
        _ => L.S.Filter_RejectTooltip_Off,
    };

    /// <summary>
    /// Name filter state: the trimmed query (null when none), the include/exclude mode, and whether
    /// the mode targets edit files instead of a text query.
    /// </summary>
    private string? _nameQuery;
    private NameFilterMode _nameMode;
    private bool _nameIsEditPreset;

    public bool NameFilterActive => _nameMode != NameFilterMode.Off;

    public void SetNameFilter(string? query)
    {
        // A null or whitespace-only query clears the filter instead of matching on an empty
        // string.
        var trimmed = query?.Trim() ?? "";
        if (trimmed.Length == 0) { ClearNameFilter(); return; }
        _nameQuery = trimmed;
        _nameMode = NameFilterMode.Include;
        // A typed query always replaces the edit preset and starts in Include mode.
        _nameIsEditPreset = false;
        NotifyNameFlags();
        Changed();
    }

    public void ClearNameFilter()
    {
        // Early return when already off, so a repeated clear doesn't re-filter.
        if (_nameMode == NameFilterMode.Off && _nameQuery == null) return;
        _nameQuery = null;
        _nameMode = NameFilterMode.Off;
        _nameIsEditPreset = false;
        NotifyNameFlags();
        Changed();
    }

    private void ToggleNameFilter()
    {
        bool hasTyped = _nameQuery != null;
        // Without a typed query the cycle is Off → Include → Exclude → Off; with one, say "beach",
        // it is Include → Exclude → Include, and only ClearNameFilter turns it off.
        _nameMode = _nameMode switch
        {
            NameFilterMode.Off => NameFilterMode.Include,
            NameFilterMode.Include => NameFilterMode.Exclude,
            _ => hasTyped ? NameFilterMode.Include : NameFilterMode.Off,
        };
        // With no typed query an active mode means the edit preset; the flag is not reset when the
        // cycle reaches Off, but Matches ignores it while the mode is Off.
        if (_nameMode != NameFilterMode.Off && _nameQuery == null) _nameIsEditPreset = true;
        NotifyNameFlags();
        Changed();
    }

    public bool NameOnlyActive => _nameMode == NameFilterMode.Include;
    public bool NameHideActive => _nameMode == NameFilterMode.Exclude;
    /// <summary>
    /// True only for the edit preset in Exclude mode, which Matches treats as hiding PSD files.
    /// </summary>
    public bool ShowOriginalsOnly => _nameIsEditPreset && _nameMode == NameFilterMode.Exclude;

    /// <summary>
    /// The edit preset shows the localized edit label instead of a query.
    /// </summary>
    private string NameValueFull => _nameIsEditPreset ? L.S.Filter_EditLabel : (_nameQuery ?? "");
    /// <summary>
    /// Labels show at most 14 characters; tooltips use NameValueFull untruncated.
    /// </summary>
    private string NameValueShort => Truncate(NameValueFull, 14);

    /// <summary>
    /// When off, the button caption is the edit label, because the first toggle without a query
    /// enables the edit preset.
    /// </summary>
    public string NameFilterLabel => _nameMode switch
    {
        NameFilterMode.Include => string.Format(L.S.Filter_NameOnly_Fmt, NameValueShort),
        NameFilterMode.Exclude => _nameIsEditPreset
            ? L.S.Filter_OriginalsLabel
            : string.Format(L.S.Filter_NameHide_Fmt, NameValueShort),
        _ => L.S.Filter_EditLabel,
    };

    public string NameFilterTooltip => _nameMode switch
    {
        NameFilterMode.Include => _nameIsEditPreset
            ? L.S.Filter_EditTooltip_Only
            : string.Format(L.S.Filter_NameTooltip_Only, NameValueFull),
        NameFilterMode.Exclude => _nameIsEditPreset
            ? L.S.Filter_EditTooltip_Originals
            : string.Format(L.S.Filter_NameTooltip_HideBackToOnly, NameValueFull),
        _ => L.S.Filter_EditTooltip_Off,
    };

    /// <summary>
    /// Keeps max − 1 characters plus "…": "summer_holiday_beach" (20 chars) becomes
    /// "summer_holida…", exactly 14; strings of 14 or fewer pass unchanged.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;

    private void NotifyNameFlags()
    {
        OnChanged(nameof(NameFilterActive));
        OnChanged(nameof(NameOnlyActive));
        OnChanged(nameof(NameHideActive));
        OnChanged(nameof(NameFilterLabel));
        OnChanged(nameof(NameFilterTooltip));
    }

    private RawFilterMode _rawMode;

    public RawFilterMode RawMode
    {
        get => _rawMode;
        set
        {
            // Manual compare so all six dependent properties are raised together before one
            // Changed.
            if (_rawMode == value) return;
            _rawMode = value;
            OnChanged(nameof(RawMode));
            OnChanged(nameof(RawHidden));
            OnChanged(nameof(RawOnly));
            OnChanged(nameof(RawFilterActive));
            OnChanged(nameof(RawFilterLabel));
            OnChanged(nameof(RawFilterTooltip));
            Changed();
        }
    }

    public bool RawHidden => _rawMode == RawFilterMode.Hide;
    public bool RawOnly => _rawMode == RawFilterMode.Only;
    /// <summary>
    /// True for Hide and Only; Show is the neutral state.
    /// </summary>
    public bool RawFilterActive => _rawMode != RawFilterMode.Show;

    public string RawFilterLabel => _rawMode switch
    {
        RawFilterMode.Hide => L.S.Main_RawFilter_Hide,
        RawFilterMode.Only => L.S.Main_RawFilter_Only,
        _ => L.S.Main_RawFilter_Show,
    };

    public string RawFilterTooltip => _rawMode switch
    {
        RawFilterMode.Hide => L.S.Main_RawFilter_Tooltip_Hide,
        RawFilterMode.Only => L.S.Main_RawFilter_Tooltip_Only,
        _ => L.S.Main_RawFilter_Tooltip_Show,
    };

    private System.DateTime? _dateFrom;
    /// <summary>Lower bound of the date filter (inclusive, calendar date, local). <c>null</c> = no lower bound.</summary>
    public System.DateTime? DateFrom
    {
        get => _dateFrom;
        set
        {
            // Only a real change clears the preset chip and re-filters.
            if (Set(ref _dateFrom, value))
            {
                _activePreset = null;
                NotifyDateFlags();
                NotifyPresetFlags();
                Changed();
            }
        }
    }

    private System.DateTime? _dateTo;
    /// <summary>Upper bound of the date filter (inclusive, calendar date, local). <c>null</c> = no upper bound.</summary>
    public System.DateTime? DateTo
    {
        get => _dateTo;
        set
        {
            if (Set(ref _dateTo, value))
            {
                _activePreset = null;
                NotifyDateFlags();
                NotifyPresetFlags();
                Changed();
            }
        }
    }

    /// <summary>Compact toolbar label for the date filter; the date tooltip text when no date filter is active.</summary>
    public string DateRangeLabel => (_dateFrom, _dateTo) switch
    {
        (null, null) => L.S.Filter_DateTooltip,
        (System.DateTime a, null) => $"≥ {a:d}",
        (null, System.DateTime b) => $"≤ {b:d}",
        (System.DateTime a, System.DateTime b) => $"{a:d} – {b:d}",
    };

    private bool _isDatePopupOpen;
    public bool IsDatePopupOpen
    {
        get => _isDatePopupOpen;
        set => Set(ref _isDatePopupOpen, value);
    }

    private void NotifyDateFlags()
    {
        // Raised by string name, alongside the label, whenever either date bound changes.
        OnChanged("HasDateFilter");
        OnChanged(nameof(DateRangeLabel));
    }

    // Preset chip "selected" flags — derived from _activePreset so quick-preset clicks can
    // highlight the chip (e.g. Last7 → [DateFrom, DateTo]), but manual calendar edits naturally
    // uncheck since the DateFrom/DateTo setters always clear _activePreset.
    private string? _activePreset;
    /// <summary>
    /// Compared against the strings passed to SetDatePresetCommand; any other preset string lights
    /// no chip.
    /// </summary>
    public bool PresetTodayActive => _activePreset == "Today";
    public bool PresetLast7Active => _activePreset == "Last7";
    public bool PresetLast30Active => _activePreset == "Last30";
    public bool PresetYearActive => _activePreset == "Year";

    private void NotifyPresetFlags()
    {
        OnChanged(nameof(PresetTodayActive));
        OnChanged(nameof(PresetLast7Active));
        OnChanged(nameof(PresetLast30Active));
        OnChanged(nameof(PresetYearActive));
    }

    /// <summary>Any filter except the separate Raw toolbar filter.</summary>
    public bool HasNonRawFilter =>
        SelectedStar is not null || _colors.Count > 0 || OnlyPicked || _rejectMode != RejectFilterMode.Off
        || _dateFrom is not null || _dateTo is not null || HasExifFilter
        || _nameMode != NameFilterMode.Off;

    /// <summary>True when any filter is applied.</summary>
    public bool IsActive => HasNonRawFilter || RawFilterActive;

    /// <summary>Filters that narrow the set of VISIBLE images.</summary>
    public bool IsNarrowed =>
        SelectedStar is not null || _colors.Count > 0 || OnlyPicked || _rejectMode != RejectFilterMode.Off
        || RawOnly
        || _dateFrom is not null || _dateTo is not null || HasExifFilter
        || _nameMode != NameFilterMode.Off;

    /// <summary>True when some active filter needs review metadata.</summary>
    public bool NeedsReviewData =>
        SelectedStar is not null || _colors.Count > 0 || OnlyPicked || _rejectMode != RejectFilterMode.Off;

    /// <summary>
    /// Clicking the selected star clears it and clicking another replaces it: with 3 active, 3
    /// gives null and 4 gives 4.
    /// </summary>
    private void ToggleStar(int star)
    {
        SelectedStar = SelectedStar == star ? null : star;
        // Needed because the SelectedStar setter raises only the star flags, not the summary flags
        // or the owner callback.
        Changed();
    }

    private void ToggleColor(string color)
    {
        bool was = _colors.Contains(color);
        // Clicking the active color clears the set; clicking another replaces it, so at most one
        // color filters at a time.
        _colors.Clear(); // single color for now
        if (!was) _colors.Add(color);
        OnChanged(nameof(RedActive));
        OnChanged(nameof(YellowActive));
        OnChanged(nameof(GreenActive));
        OnChanged(nameof(BlueActive));
        OnChanged(nameof(PurpleActive));
        Changed();
    }

    /// <summary>Reset every filter, the raw filter included, for a non-image shell (PDF/Text): the shell only
    /// uses the folder list, so any leftover filter would silently empty it.</summary>
    public void ClearAllForShellOpen()
    {
        // raw set directly (like Clear), so only the final Clear() reports the change
        _rawMode = RawFilterMode.Show;
        // Raw properties are raised here, and Clear() then raises the rest and calls Changed once,
        // so the owner re-filters one time.
        OnChanged(nameof(RawMode)); OnChanged(nameof(RawHidden)); OnChanged(nameof(RawOnly));
        OnChanged(nameof(RawFilterActive)); OnChanged(nameof(RawFilterLabel)); OnChanged(nameof(RawFilterTooltip));
        Clear();
    }

    /// <summary>
    /// Resets backing fields directly rather than through setters so each filter doesn't fire its
    /// own Changed; all notifications are raised afterwards and Changed runs once. Popup open
    /// states are left as they are.
    /// </summary>
    private void Clear()
    {
        SelectedStar = null;
        _colors.Clear();
        _onlyPicked = false;
        _rejectMode = RejectFilterMode.Off;
        _nameQuery = null;
        _nameMode = NameFilterMode.Off;
        _nameIsEditPreset = false;
        _activePreset = null;
        ApplyDateFields(null, null);
        ResetExifSelectionsCore();
        NotifyExifFlags();
        OnChanged(nameof(OnlyPicked));
        OnChanged(nameof(RejectMode)); OnChanged(nameof(OnlyRejected)); OnChanged(nameof(HideRejected)); OnChanged(nameof(RejectTooltip));
        OnChanged(nameof(RedActive)); OnChanged(nameof(YellowActive)); OnChanged(nameof(GreenActive));
        OnChanged(nameof(BlueActive)); OnChanged(nameof(PurpleActive));
        NotifyNameFlags();
        // RawMode intentionally NOT reset — raw visibility is a separate concept.
        Changed();
    }

    /// <summary>
    /// Used when the sink has no cached metadata for a path, so the review checks below run against
    /// its default values.
    /// </summary>
    private static readonly ReviewMetadata _emptyReview = new();

    /// <summary>Whether this entry passes the current filters. <c>true</c> when no filters are active.</summary>
    public bool Matches(ImageEntry entry)
    {
        // Fast path: with no filter active, every entry passes without any lookups.
        if (!IsActive)
            return true;

        if (_rawMode != RawFilterMode.Show)
        {
            // Raw-ness is decided from the file extension alone.
            bool rawLike = SupportedFormats.IsRawLike(entry.Extension);
            if (_rawMode == RawFilterMode.Hide && rawLike) return false;
            if (_rawMode == RawFilterMode.Only && !rawLike) return false;
        }

        if (_dateFrom is not null || _dateTo is not null)
        {
            // Only calendar dates are compared, so an entry modified late on the DateTo day still
            // passes, and both bounds are inclusive.
            var entryDate = EntryFilterDate(entry).Date;
            if (_dateFrom is { } f && entryDate < f.Date) return false;
            if (_dateTo is { } t && entryDate > t.Date) return false;
        }

        if (HasExifFilter)
        {
            // A text facet with a selection doesn't match a missing EXIF value.
            var e = ExifLookup?.Invoke(entry);
            // Ordinal, case-sensitive equality; when the lookup is unset or returns null, every
            // text facet with a selection fails.
            if (Camera.HasSelection && !string.Equals(e?.Camera, Camera.Selected, System.StringComparison.Ordinal)) return false;
            if (Lens.HasSelection && !string.Equals(e?.Lens, Lens.Selected, System.StringComparison.Ordinal)) return false;
            if (Artist.HasSelection && !string.Equals(e?.Artist, Artist.Selected, System.StringComparison.Ordinal)) return false;
            // Missing values reach the numeric facets as null; whether null passes is decided by
            // ValueFacet.Matches.
            if (!Iso.Matches(e?.Iso is { } iso ? iso : null)) return false;
            if (!Aperture.Matches(e?.Aperture)) return false;
            if (!Shutter.Matches(e?.ShutterSeconds)) return false;
            if (!Focal.Matches(e?.FocalLengthMm)) return false;
        }

        if (_nameMode != NameFilterMode.Off)
        {
            // Edit preset: Include keeps entries that have a RenderPath or a PSD extension;
            // Exclude drops only PSD files.
            if (_nameIsEditPreset)
            {
                bool isEdit = SupportedFormats.IsPsd(entry.Extension);
                if (_nameMode == NameFilterMode.Include && entry.RenderPath == null && !isEdit) return false;
                if (_nameMode == NameFilterMode.Exclude && isEdit) return false;
            }
            else
            {
                // Case-insensitive substring match on the file name; an empty or null query never
                // matches.
                bool nameMatch = _nameQuery is { Length: > 0 } q && entry.FileName.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (_nameMode == NameFilterMode.Include && !nameMatch) return false;
                if (_nameMode == NameFilterMode.Exclude && nameMatch) return false;
            }
        }

        // Every remaining check needs review metadata, so the cache lookup is skipped when none of
        // them is active.
        if (!NeedsReviewData)
            return true;

        var review = _reviews.GetCached(entry.Path) ?? _emptyReview;

        if (SelectedStar is int star)
        {
            // An unrated entry counts as 0: with star 2 in AtMost mode it passes, and star 0 in
            // AtLeast mode passes everything.
            int r = review.Rating ?? 0;
            bool ratingMatches = RatingMode switch
            {
                RatingMode.AtLeast => r >= star,
                RatingMode.Exact => r == star,
                RatingMode.AtMost => r <= star,
                _ => true,
            };
            if (!ratingMatches) return false;
        }

        if (_colors.Count > 0)
        {
            // An entry with no color label fails whenever a color is selected.
            if (string.IsNullOrEmpty(review.ColorLabel)) return false;
            if (!_colors.Contains(review.ColorLabel)) return false;
        }

        // A null pick flag counts as not picked.
        if (OnlyPicked && !(review.IsPicked ?? false))
            return false;
        // Only mode requires an explicit true; Hide mode drops only entries whose reject flag is
        // exactly true, so null passes.
        if (_rejectMode == RejectFilterMode.Only && !(review.IsRejected ?? false))
            return false;
        if (_rejectMode == RejectFilterMode.Hide && review.IsRejected == true)
            return false;

        return true;
    }

    /// <summary>Sets the date fields and notifies the UI, without touching _activePreset or re-matching —
    /// callers own both. Shared by Clear (reset everything) and SetDateRange (apply a new range).</summary>
    private void ApplyDateFields(System.DateTime? from, System.DateTime? to)
    {
        // Writes the backing fields, bypassing the setters, so _activePreset survives and no
        // Changed fires here.
        _dateFrom = from;
        _dateTo = to;
        OnChanged(nameof(DateFrom));
        OnChanged(nameof(DateTo));
        NotifyDateFlags();
        NotifyPresetFlags();
    }

    /// <summary>Set the date range programmatically.</summary>
    private void SetDateRange(System.DateTime? from, System.DateTime? to)
    {
        ApplyDateFields(from, to);
        Changed();
    }

    private void SetDatePreset(string? preset)
    {
        if (preset is null) return;
        // Set before the range is applied so the chip flags raised by ApplyDateFields already
        // reflect the new preset.
        _activePreset = preset;
        // An unknown preset yields (null, null), which clears the range while _activePreset keeps
        // the unknown string and no chip lights.
        var (from, to) = ComputePreset(preset, System.DateTime.Today);
        SetDateRange(from, to);
    }

    private void ResetDate()
    {
        // Cleared first so the notifications raised inside SetDateRange uncheck every chip.
        _activePreset = null;
        SetDateRange(null, null);
    }

    /// <summary>Returns (from, to) calendar dates for the given preset relative to today, or (null, null) for unknown preset.</summary>
    public static (System.DateTime? from, System.DateTime? to) ComputePreset(string preset, System.DateTime today)
    {
        // Ranges are inclusive: Last7 is today and the six days before (7 days), Last30 is 30
        // days, and Year runs from January 1 of today's year.
        var t = today.Date;
        return preset switch
        {
            "Today" => (t, t),
            "Last7" => (t.AddDays(-6), t),
            "Last30" => (t.AddDays(-29), t),
            "Year" => (new System.DateTime(t.Year, 1, 1), t),
            _ => (null, null),
        };
    }

    /// <summary>
    /// Converts the stored UTC modification time to local time before Matches takes its date part.
    /// </summary>
    private static System.DateTime EntryFilterDate(ImageEntry entry)
        // Plain file date (last modified), local time.
        => entry.ModifiedUtc.LocalDateTime;

    /// <summary>
    /// Summary flags are raised before the callback so bindings are current when the owner
    /// re-filters.
    /// </summary>
    private void Changed()
    {
        OnChanged(nameof(IsActive));
        OnChanged(nameof(HasNonRawFilter));
        OnChanged(nameof(IsNarrowed));
        _onChanged();
    }
}

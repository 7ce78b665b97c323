using System.Windows.Media.Imaging;
using FlashView.Core.Domain;

namespace FlashView.App.ViewModels;

/// <summary>
/// One tile in the folder grid / navigator strip.
/// </summary>
public sealed class ThumbItem : ViewModelBase
{
    public ImageEntry Entry { get; }

    public ThumbItem(ImageEntry entry)
    {
        Entry = entry;
        // This seeds the flag from the entry once, and later changes to the entry do not flow back
        // here.
        _isCloudOnly = entry.IsCloudOnly;
    }

    private bool _isCloudOnly;
    public bool IsCloudOnly
    {
        get => _isCloudOnly;
        set => Set(ref _isCloudOnly, value);
    }
    public string FileName => Entry.FileName;

    private BitmapSource? _source;
    public BitmapSource? Source
    {
        get => _source;
        set
        {
            Set(ref _source, value);
            // IsLoaded depends on Source, so a new bitmap must also refresh bindings that only
            // watch IsLoaded.
            OnChanged(nameof(IsLoaded));
        }
    }

    /// <summary>
    /// A failed tile counts as loaded, so the loading indicator stops even when no bitmap will ever
    /// arrive.
    /// </summary>
    public bool IsLoaded => _source is not null || _isFailed;

    private bool _isFallbackSource;
    /// <summary>
    /// True when the current Source is a fallback placeholder; false once the
    /// real decode has replaced it. Not a change-notifying property.
    /// </summary>
    public bool IsFallbackSource
    {
        get => _isFallbackSource;
        set => _isFallbackSource = value;
    }

    /// <summary>
    /// True once the tile is loaded (or has failed) and its Source is not a
    /// fallback placeholder. Not a change-notifying property.
    /// </summary>
    public bool IsDecodeDone => IsLoaded && !_isFallbackSource;

    private bool _isFailed;
    public bool IsFailed
    {
        get => _isFailed;
        set
        {
            Set(ref _isFailed, value);
            // A failure changes both IsLoaded and ShowGenericFail, so both need a notification.
            OnChanged(nameof(IsLoaded));
            OnChanged(nameof(ShowGenericFail));
        }
    }

    private bool _isCodecMissing;
    public bool IsCodecMissing
    {
        get => _isCodecMissing;
        set
        {
            Set(ref _isCodecMissing, value);
            OnChanged(nameof(ShowGenericFail));
        }
    }
    /// <summary>
    /// When the codec is missing, the specific codec message replaces the generic failure message.
    /// </summary>
    public bool ShowGenericFail => _isFailed && !_isCodecMissing;

    private ReviewMetadata _review = new();
    public ReviewMetadata Review
    {
        get => _review;
        set
        {
            Set(ref _review, value);
            // Every derived review property reads _review, so swapping the whole object must
            // notify each of them.
            OnChanged(nameof(Stars));
            OnChanged(nameof(ColorLabel));
            OnChanged(nameof(IsPicked));
            OnChanged(nameof(IsRejected));
        }
    }

    public string Stars
    {
        get
        {
            var n = _review.Rating ?? 0;
            // A null, zero or negative rating shows no stars, and a rating of 3 shows "★★★".
            return n <= 0 ? "" : new string('★', n);
        }
    }

    public string ColorLabel => _review.ColorLabel;
    /// <summary>
    /// Nullable flags are compared with true so that null counts as not picked or not rejected.
    /// </summary>
    public bool IsPicked => _review.IsPicked == true;
    public bool IsRejected => _review.IsRejected == true;
    private bool _isMultiSelected;
    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set => Set(ref _isMultiSelected, value);
    }

    /// <summary>
    /// Tick at which this tile crossed into the grid viewport.
    /// </summary>
    internal long VisibleSinceTicks { get; set; }

    /// <summary>
    /// Whether the tile is currently within the grid viewport.
    /// </summary>
    internal bool IsInViewport { get; set; }
}

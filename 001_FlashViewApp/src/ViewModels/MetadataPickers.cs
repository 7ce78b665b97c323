/*
 * Drives filter dropdowns whose option 0 is an "all" label. StringFacet keeps the selected index
 * and label and calls its changed callback only when the effective selection differs from the last
 * one reported. ValueFacet extends it so each label also carries the raw numbers formatted to it,
 * for matching. ExifFacetFormats produces those labels, and ExifFacetOptions rebuilds an option
 * list in place so an open dropdown keeps its items. BulkObservableCollection separately batches
 * additions into one Reset notification.
 */
using System.Collections.ObjectModel;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.ViewModels;

public sealed record BreadcrumbSegment(string Name, string Path, bool IsLast);

// Add-only collection that notifies once per batch instead of per item.
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    private bool _suppressNotification;

    public void AddRange(IEnumerable<T> items)
    {
        _suppressNotification = true;
        foreach (var item in items)
            Items.Add(item);
        _suppressNotification = false;
        // A single Reset tells listeners to re-read the whole list after the batch.
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    public void Reset(IList<T> items)
    {
        _suppressNotification = true;
        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
        _suppressNotification = false;
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    protected override void OnCollectionChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_suppressNotification)
            return;
        base.OnCollectionChanged(e);
    }
}

public class StringFacet : ViewModelBase
{
    private const string AllLabel = "–";

    public ObservableCollection<string> Options { get; } = new();

    private readonly Action _changed;
    /// <summary>
    /// Index 0 stands for "all"; _selected is the label at _index, and _applied is the last label
    /// reported through _changed, used to suppress duplicate callbacks.
    /// </summary>
    private int _index;
    private volatile string? _selected;
    private string? _applied;

    public StringFacet(Action changed) => _changed = changed;

    public int Index
    {
        get => _index;
        set
        {
            // Negative indices are ignored, as is any write that Set rejects.
            if (value < 0 || !Set(ref _index, value)) return;
            UpdateSelectionCache();
            OnChanged(nameof(HasSelection));
            // An index move that lands on the already applied label, for example after options
            // were reordered, raises no callback.
            if (string.Equals(_selected, _applied, StringComparison.Ordinal))
                return;
            _applied = _selected;
            _changed();
        }
    }

    public bool HasSelection => _selected is not null;
    public string? Selected => _selected;

    public void SetOptions(IReadOnlyList<string> sorted) => SyncCore(sorted);

    // Rebuild the dropdown in place so a live re-scan doesn't collapse an open popup.
    // The previously selected label survives when it's still present (even if its position
    // moved); otherwise the facet snaps back to "all" and the change is applied.
    private protected void SyncCore(IReadOnlyList<string> labels)
    {
        if (Options.Count == 0)
            Options.Add(AllLabel);
        var keepLabel = _selected;
        ExifFacetOptions.Sync(Options, labels);
        // With options "–", "f/2", "f/4" and "f/4" selected, new labels ["f/4"] give index 1 and
        // no callback; if "f/4" vanished, the index falls to 0 and cleared triggers _changed.
        var newIndex = keepLabel is null ? 0 : Options.IndexOf(keepLabel);
        if (newIndex < 0) newIndex = 0;
        _index = newIndex;
        UpdateSelectionCache();
        var cleared = keepLabel is not null && _selected is null;
        // Syncing _applied here keeps a later binding write of the same Index from refiring
        // _changed.
        _applied = _selected;
        OnChanged(nameof(Index));
        OnChanged(nameof(HasSelection));
        if (cleared)
            _changed();
    }

    private protected virtual void UpdateSelectionCache()
        => SetSelected(CurrentIndexedLabel());

    /// <summary>
    /// Index 0 or an out-of-range index yields null, meaning no filter.
    /// </summary>
    private protected string? CurrentIndexedLabel()
        => _index >= 1 && _index < Options.Count ? Options[_index] : null;

    private protected void SetSelected(string? value) => _selected = value;

    public void ResetSelection()
    {
        _index = 0;
        UpdateSelectionCache();
        // Unlike SyncCore, resetting never calls _changed.
        _applied = null;
        OnChanged(nameof(Index));
        OnChanged(nameof(HasSelection));
    }

    public void Clear()
    {
        Options.Clear();
        // The subclass hook runs before ResetSelection so ValueFacet's raw map is already empty
        // when the selection cache is rebuilt.
        OnCleared();
        ResetSelection();
    }

    private protected virtual void OnCleared() { }
}

public sealed class ValueFacet : StringFacet
{
    private readonly Func<double, string> _format;
    /// <summary>
    /// Maps each label to the raw values that format to it.
    /// </summary>
    private Dictionary<string, HashSet<double>> _rawByLabel = new(StringComparer.Ordinal);
    private HashSet<double>? _selectedRaw;

    public ValueFacet(Func<double, string> format, Action changed) : base(changed) => _format = format;

    private protected override void UpdateSelectionCache()
    {
        var label = CurrentIndexedLabel();
        _selectedRaw = label is not null && _rawByLabel.TryGetValue(label, out var raws) ? raws : null;
        SetSelected(label);
    }

    // Match the precise raw set of the selected option; otherwise fall back to the formatted label.
    public bool Matches(double? value)
    {
        var label = Selected;
        if (label is null)
            return true;
        // With a selection active, a missing value never matches.
        if (value is not { } v)
            return false;
        if (_selectedRaw is { } raw && raw.Contains(v))
            return true;
        // Values outside the selected raw set still match when they format to the same label.
        return string.Equals(_format(v), label, StringComparison.Ordinal);
    }

    // Labels as "–" + one entry per distinct format, raws collected per option.
    public void SetValues(IEnumerable<double> raw)
    {
        var rawByLabel = new Dictionary<string, HashSet<double>>(StringComparer.Ordinal);
        var labels = new List<string>();
        // Sorting ascending orders labels by value; ISO 99.6 and 100.2 both format as "100" and
        // share one option holding both raws.
        foreach (var v in raw.OrderBy(v => v))
        {
            var label = _format(v);
            if (!rawByLabel.TryGetValue(label, out var set))
            {
                rawByLabel[label] = set = new HashSet<double>();
                labels.Add(label);
            }
            set.Add(v);
        }
        // The map is replaced before SyncCore because SyncCore rebuilds the selection cache from
        // it.
        _rawByLabel = rawByLabel;
        SyncCore(labels);
    }

    private protected override void OnCleared() => _rawByLabel = new(StringComparer.Ordinal);
}

// EXIF display labels, so a value is shown (and grouped) identically everywhere.
// Whole ISO; aperture/shutter/focal via ExifReader's formatters.
internal static class ExifFacetFormats
{
    /// <summary>
    /// Math.Round rounds midpoints to even by default, so 100.5 shows as "100".
    /// </summary>
    public static string Iso(double v) => ((int)Math.Round(v)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A null result from the formatter becomes an empty label.
    /// </summary>
    public static string Aperture(double v) => ExifReader.FormatAperture(v) ?? "";
    public static string Shutter(double v) => ExifReader.FormatShutter(v) ?? "";
    public static string Focal(double v) => ExifReader.FormatFocalLength(v) ?? "";
}

internal static class ExifFacetOptions
{
    // Rebuild target's entries after index 0 ('–') to exactly `desired`, in order.
    // Move() to reorder in place; Insert only when the value is new (e.g. first scan).
    public static void Sync(ObservableCollection<string> target, IReadOnlyList<string> desired)
    {
        // Entries absent from desired are removed back to front so removals don't shift indices
        // still to be visited; index 0 is never touched.
        for (var i = target.Count - 1; i >= 1; i--)
            if (!desired.Contains(target[i], StringComparer.Ordinal))
                target.RemoveAt(i);
        for (var i = 0; i < desired.Count; i++)
        {
            // Target positions are offset by one for the leading "all" entry.
            var t = i + 1;
            if (t < target.Count && string.Equals(target[t], desired[i], StringComparison.Ordinal)) continue;
            var sub = target.IndexOf(desired[i]);
            // With target [–, a, c] and desired [b, a]: c is removed, b is inserted at 1, and a at
            // 2 already matches, giving [–, b, a].
            if (sub >= 1) target.Move(sub, t);
            else target.Insert(Math.Min(t, target.Count), desired[i]);
        }
    }
}

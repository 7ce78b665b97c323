using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static FlashView.App.Localization.L;
using FlashView.Core.Domain;

namespace FlashView.App.ViewModels;

/// <summary>
/// Holds all slideshow state + behavior. Owns one DispatcherTimer.
/// Talks to outside via ISlideshowHost.
/// </summary>
public sealed class SlideshowController : ViewModelBase
{
    private readonly ISlideshowHost _host;
    private DispatcherTimer? _timer;
    private bool _isActive;
    private bool _isPlaying;

    public SlideshowController(ISlideshowHost host)
    {
        _host     = host;
        ToggleCommand = new RelayCommand(Toggle, () => _host.Filtered.Count > 0);
        ExitCommand   = new RelayCommand(Exit,   () => _isActive);
    }

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (!Set(ref _isActive, value)) return;
            OnChanged(nameof(ToolbarVisibility));
            OnChanged(nameof(PositionText));
        }
    }
    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (!Set(ref _isPlaying, value)) return;
            OnChanged(nameof(PlayPauseSymbol));
            OnChanged(nameof(PlayPauseTooltip));
        }
    }

    public Visibility ToolbarVisibility
        => _isActive ? Visibility.Visible : Visibility.Collapsed;
    public string PlayPauseSymbol => _isPlaying ? "⏸" : "▶";
    public string PlayPauseTooltip => _isPlaying
        ? S.Slideshow_PauseTooltip
        : S.Slideshow_PlayTooltip;
    /// <summary>
    /// One-based for display: _pos 0 of 7 shows "1 / 7".
    /// </summary>
    public string PositionText
        => _isActive && _filteredIndices.Count > 0
            ? $"{_pos + 1} / {_filteredIndices.Count}"
            : string.Empty;

    public int IntervalSeconds
    {
        get => _host.Settings.SlideshowIntervalSeconds;
        set
        {
            if (_host.Settings.SlideshowIntervalSeconds == value) return;
            _host.Settings.SlideshowIntervalSeconds = value;
            _host.Settings.Save();
            OnChanged(nameof(IntervalSeconds));
            // Take effect immediately if currently running.
            if (_timer is not null)
            {
                _timer.Interval = TimeSpan.FromSeconds(_host.Settings.SlideshowIntervalSeconds);
                // Restarting makes the new interval count from now; while paused only Interval
                // changes, and the next StartTimer uses it.
                if (_isPlaying) { _timer.Stop(); _timer.Start(); }
            }
        }
    }

    // Preset speeds: 1s to 30s.
    public IReadOnlyList<SlideshowSpeedChoice> SpeedChoices { get; } = BuildSpeedChoices();

    private static IReadOnlyList<SlideshowSpeedChoice> BuildSpeedChoices()
    {
        int[] seconds = { 1, 2, 3, 4, 5, 7, 10, 15, 30 };
        var list = new List<SlideshowSpeedChoice>(seconds.Length);
        foreach (int s in seconds)
            list.Add(new SlideshowSpeedChoice(s, string.Format(S.Slideshow_SpeedLabel_Fmt, s)));
        return list;
    }

    public ICommand ToggleCommand { get; }
    public ICommand ExitCommand   { get; }

    /// <summary>
    /// State-machine driven by the Play-Pause toggle:
    ///   Inactive + has photos  → enter slideshow + play
    ///   Active + Playing       → pause
    ///   Active + Paused        → play
    /// (Inactive + empty list → no-op.)
    /// </summary>
    public void Toggle()
    {
        if (_host.Filtered.Count == 0) return;

        if (!_isActive)
        {
            BuildSubset();
            if (_filteredIndices.Count == 0) return;

            // Snap to current photo if it's in the subset, else start at the
            // first subset image.
            int cur    = _host.NavCurrentIndex;
            int posIn  = _filteredIndices.IndexOf(cur);
            // _pos indexes _filteredIndices, not Filtered; if the current photo is outside the
            // subset, the show starts at the subset's first entry.
            _pos = posIn >= 0 ? posIn : 0;

            _host.NavigateToFilteredIndex(_filteredIndices[_pos]);
            // Set after _pos and navigation so the PositionText change raised by IsActive shows
            // the right number.
            IsActive = true;

            // Slideshow always uses the detail viewer - flip back from grid if
            // currently there.
            if (_host.IsGridMode)
            {
                _host.IsGridMode = false;
                _host.RequestFocus();
            }

            StartTimer();
            IsPlaying = true;
            return;
        }

        if (_isPlaying)
        {
            // Pausing keeps the subset and _pos, so Play resumes from the same photo.
            _timer?.Stop();
            IsPlaying = false;
        }
        else
        {
            StartTimer();
            IsPlaying = true;
        }
    }

    private readonly List<int> _filteredIndices = new();
    private int _pos = -1;

    /// <summary>
    /// The subset is the selected photos in filtered order. If nothing is selected, or no selected
    /// photo passes the filter, it falls back to every filtered photo.
    /// </summary>
    private void BuildSubset()
    {
        _filteredIndices.Clear();
        var filt     = _host.Filtered;
        var selPaths = _host.SelectedPaths;
        if (selPaths.Count > 0)
        {
            for (int i = 0; i < filt.Count; i++)
                if (selPaths.Contains(filt[i].Path)) _filteredIndices.Add(i);
        }
        if (_filteredIndices.Count == 0)
        {
            for (int i = 0; i < filt.Count; i++) _filteredIndices.Add(i);
        }
    }

    private void StartTimer()
    {
        if (_timer is null)
        {
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(_host.Settings.SlideshowIntervalSeconds),
            };
            // The timer is reused across play and pause, so Tick is attached only once.
            _timer.Tick += OnTick;
        }
        _timer.Interval = TimeSpan.FromSeconds(_host.Settings.SlideshowIntervalSeconds);
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // A skipped tick does not advance; the timer keeps running, so the next attempt comes one
        // interval later.
        if (_host.IsNavBusy()) return;   // skip tick while navigation is busy
        Advance(1);
    }

    /// <summary>
    /// Called by the host when filter or selection changes while the
    /// slideshow is active. Rebuilds the subset, re-snaps position to the
    /// current photo, exits if the new subset is empty.
    /// </summary>
    public void ResyncAfterRebuild()
    {
        if (!_isActive) return;
        BuildSubset();
        if (_filteredIndices.Count == 0) { Exit(); return; }
        int posIn = _filteredIndices.IndexOf(_host.NavCurrentIndex);
        _pos = posIn >= 0 ? posIn : 0;
        OnChanged(nameof(PositionText));
    }

    public void Exit()
    {
        if (!_isActive) return;
        _timer?.Stop();
        IsActive   = false;
        IsPlaying  = false;
        _filteredIndices.Clear();
        // -1 marks no position; Advance and SetPos do nothing while the subset is empty.
        _pos = -1;
        OnChanged(nameof(PositionText));
    }

    public void Advance(int delta)
    {
        if (delta == 0) return;
        if (_filteredIndices.Count == 0) return;
        int n = _filteredIndices.Count;
        int step = delta > 0 ? 1 : -1;
        // Moves one place whatever the size of delta. C#'s % keeps the sign of the left side, so
        // adding n maps -1 back into range: n=5, _pos=0, delta=-3 gives ((-1)%5+5)%5 = 4.
        _pos = ((_pos + step) % n + n) % n;
        ApplyPos();
    }

    /// <summary>
    /// Jump to a specific position within the slideshow subset. Wraps.
    /// </summary>
    public void SetPos(int newPos)
    {
        if (_filteredIndices.Count == 0) return;
        int n = _filteredIndices.Count;
        // Any int wraps into 0..n-1: with n=5, -1 becomes 4 and 12 becomes 2.
        _pos = ((newPos % n) + n) % n;
        ApplyPos();
    }

    public int SubsetCount => _filteredIndices.Count;

    private void ApplyPos()
    {
        int targetIdx = _filteredIndices[_pos];
        _host.NavigateToFilteredIndex(targetIdx);
        OnChanged(nameof(PositionText));
        // Reset timer so the user gets a full interval before the next change.
        if (_isPlaying && _timer is not null) { _timer.Stop(); _timer.Start(); }
    }
}

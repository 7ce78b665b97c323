/*
 * Builds a modal settings dialog over a MainViewModel and decides which edits take effect
 * immediately and which wait for OK. The constructor copies the current values into a working
 * AppSettings, records the originals of the live-applied values, and fills the controls while
 * _initializing is set. After that, change handlers either write only to the working copy or also
 * push the value to the view model. OK re-reads several controls and passes the working copy to
 * ApplySettingsAsync. Cancel, or closing any other way while OK is not running, writes the
 * recorded originals back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Navigation;
using Microsoft.Win32;

namespace FlashView.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Native DWM call used only to switch the title bar to the dark style once the window has a
    /// handle.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(System.IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Values captured before any live edit, so Cancel and the Closing handler can restore them
    /// exactly.
    /// </summary>
    private readonly MainViewModel _vm;
    private readonly AppSettings _working;
    private readonly SortMode _originalSort;
    private readonly int _originalDepth;
    private readonly int _originalGridColumns;
    private readonly bool _originalRecursive;
    private readonly CloudThumbnailMode _originalCloudMode;
    private int _originalSlideshowInterval;
    private readonly CompareCandidateSide _originalCandidateSide;
    private readonly bool _originalZoomSync;
    /// <summary>
    /// The only preview counts offered, and CloudPreviewCountBox indexes map one to one onto this
    /// array.
    /// </summary>
    private static readonly int[] CloudPreviewCounts = [2, 4, 6, 8, 12];

    /// <summary>
    /// Setting SelectedIndex or IsChecked in the constructor raises the change handlers, so this
    /// flag stops those handlers from pushing values to the view model until setup ends.
    /// </summary>
    private bool _initializing = true;

    /// <summary>
    /// Live edits (sort, depth, recursion, columns, cloud mode, slideshow, compare side, zoom sync)
    /// go straight to the view model, and Cancel, or closing without OK, writes the captured
    /// originals back. Everything else waits in the working copy until OK.
    /// </summary>
    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        // The native handle does not exist until SourceInitialized, so the attribute cannot be set
        // directly in the constructor.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            int dark = 1;
            // The size argument is 4 because the attribute value is passed as a 32-bit int.
            DwmSetWindowAttribute(hwnd, DarkTitleBar.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
        };
        _vm = vm;
        _originalSort = vm.SortMode;
        _originalDepth = vm.ShootDepth;
        _originalGridColumns = vm.Settings.GridColumns;
        _originalRecursive = vm.Recursive;
        _originalCloudMode = vm.Settings.CloudMode;
        _originalCandidateSide = vm.Settings.CompareCandidateSide;
        _originalZoomSync = vm.Settings.CompareZoomSync;

        // Working copy so Cancel can discard everything.
        _working = new AppSettings
        {
            CacheBasePath = vm.Settings.CacheBasePath,
            GridColumns = vm.Settings.GridColumns,
            SingleWindow = vm.Settings.SingleWindow,
            CloudMode = vm.Settings.CloudMode,
            CloudPreviewCount = vm.Settings.CloudPreviewCount,
            DefaultSortMode = vm.SortMode,
            DefaultGroupByShoot = vm.GroupByShoot,
            DefaultShootDepth = vm.ShootDepth,
            ColorLabelFormat = vm.Settings.ColorLabelFormat,
            ThumbEdge = vm.Settings.ThumbEdge,
            ExifEnabled = vm.Settings.ExifEnabled,
        };

        CachePathBox.Text = _working.ResolvedCacheBase;
        CacheSizeText.Text = L.S.Settings_CacheCalculating;
        // The size scan runs after Loaded so that walking the cache folders does not delay showing
        // the window.
        Loaded += (_, _) => _ = UpdateCacheSizeAsync();

        // Grid columns ComboBox - Auto plus 2-12
        ColumnsBox.Items.Add(L.S.Settings_ColumnsAuto);
        for (int i = 2; i <= 12; i++)
            ColumnsBox.Items.Add(i.ToString());
        // Index 0 is Auto and stored as 0. Any other count n sits at index n - 1 because the list
        // starts at 2, so 2 maps to index 1 and 12 to index 11.
        ColumnsBox.SelectedIndex = _working.GridColumns == 0 ? 0 : _working.GridColumns - 1;

        SingleWindowCheck.IsChecked = _working.SingleWindow;

        ExifEnabledCheck.IsChecked = _working.ExifEnabled;

        // Default navigation: sort modes come in pairs per sort key (even = ascending, odd = descending),
        // split into the key box and the direction radios
        bool asc = ((int)_working.DefaultSortMode % 2 == 0);
        // For example, a SortMode value of 5 gives key index 2 and, being odd, the Desc radio.
        SortByBox.SelectedIndex = (int)_working.DefaultSortMode / 2;
        AscRadio.IsChecked = asc;
        DescRadio.IsChecked = !asc;
        RecursiveCheck.IsChecked = vm.Recursive;
        // The clamp keeps an out-of-range stored depth from selecting past the XAML-defined items.
        ShootDepthBox.SelectedIndex = Math.Clamp(_working.DefaultShootDepth, 0, ShootDepthBox.Items.Count - 1);

        CloudModeBox.Items.Add(L.S.Settings_CloudMode_Off);
        CloudModeBox.Items.Add(L.S.Settings_CloudMode_Preview);
        CloudModeBox.Items.Add(L.S.Settings_CloudMode_On);
        // The index is the enum value, so these three items must stay in the same order as
        // CloudThumbnailMode.
        CloudModeBox.SelectedIndex = (int)_working.CloudMode;
        foreach (int v in CloudPreviewCounts) CloudPreviewCountBox.Items.Add(v.ToString());
        int cpIdx = Array.IndexOf(CloudPreviewCounts, _working.CloudPreviewCount);
        // A stored count not in the array falls back to 4, which is index 1.
        CloudPreviewCountBox.SelectedIndex = cpIdx >= 0 ? cpIdx : Array.IndexOf(CloudPreviewCounts, 4);
        UpdateCloudPreviewCountVisibility();

        _originalSlideshowInterval = vm.Slideshow.IntervalSeconds;
        _working.SlideshowIntervalSeconds = vm.Slideshow.IntervalSeconds;
        foreach (var choice in vm.Slideshow.SpeedChoices)
            SlideshowIntervalBox.Items.Add(choice.Label);
        int slideshowIdx = -1;
        for (int i = 0; i < vm.Slideshow.SpeedChoices.Count; i++)
        {
            if (vm.Slideshow.SpeedChoices[i].Seconds == vm.Slideshow.IntervalSeconds)
            {
                slideshowIdx = i;
                break;
            }
        }
        // If the current interval matches no speed choice, the fourth entry is selected instead.
        SlideshowIntervalBox.SelectedIndex = slideshowIdx >= 0 ? slideshowIdx : 3;

        ColorLabelFormatBox.SelectedIndex = (int)_working.ColorLabelFormat;

        int thumbIdx = Array.IndexOf(AppSettings.SupportedThumbEdges, _working.ThumbEdge);
        // An unsupported stored edge size falls back to the second supported entry.
        ThumbResolutionBox.SelectedIndex = thumbIdx >= 0 ? thumbIdx : 1;

        // Compare settings
        CompareSideLeftRadio.IsChecked = (_originalCandidateSide == CompareCandidateSide.Left);
        CompareSideRightRadio.IsChecked = (_originalCandidateSide == CompareCandidateSide.Right);
        CompareZoomSyncCheck.IsChecked = _originalZoomSync;

        _initializing = false;
        // Closing by the title bar or Alt+F4 leaves DialogResult unset, so the live edits are
        // reverted as on Cancel, unless OK is already applying them.
        Closing += (_, _) =>
        {
            // OK_Click disables the OK button before applying, so a close caused by OK's own
            // DialogResult does not undo what it is applying.
            if (DialogResult == null && OkButton.IsEnabled)
                Cancel_Click(this, new RoutedEventArgs());
        };
    }

    private void CompareSide_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _vm.SetCompareCandidateSide(CompareSideLeftRadio.IsChecked == true
            ? CompareCandidateSide.Left : CompareCandidateSide.Right);
    }

    private void CompareZoomSync_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _vm.CompareZoomSync = CompareZoomSyncCheck.IsChecked == true;
    }

    private void ThumbResolution_Changed(object sender, SelectionChangedEventArgs e)
    {
        int index = ThumbResolutionBox.SelectedIndex;
        // The range check ignores a cleared selection (-1) and any index past the supported sizes.
        if (index < 0 || index >= AppSettings.SupportedThumbEdges.Length) return;
        _working.ThumbEdge = AppSettings.SupportedThumbEdges[index];
    }

    private void ColorLabelFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ColorLabelFormatBox.SelectedIndex < 0) return;
        _working.ColorLabelFormat = (ColorLabelFormat)ColorLabelFormatBox.SelectedIndex;
    }

    private void SlideshowInterval_Changed(object sender, SelectionChangedEventArgs e)
    {
        int index = SlideshowIntervalBox.SelectedIndex;
        if (index < 0 || index >= _vm.Slideshow.SpeedChoices.Count) return;
        int value = _vm.Slideshow.SpeedChoices[index].Seconds;
        _working.SlideshowIntervalSeconds = value;
        // The working copy is updated even during setup, but the slideshow only changes live after
        // setup.
        if (!_initializing) _vm.Slideshow.IntervalSeconds = value;
    }

    // Default sort handlers — decode the two split controls back into a single SortMode
    // (sort key index * 2, plus 1 when descending).
    private void SortBy_Changed(object sender, SelectionChangedEventArgs e) => RecomputeSortMode();
    private void SortDir_Changed(object sender, RoutedEventArgs e) => RecomputeSortMode();

    private void RecomputeSortMode()
    {
        // The null-conditional reads cover the handler firing before both controls exist. A
        // missing or empty selection counts as key 0.
        int byIdx = SortByBox?.SelectedIndex ?? 0;
        if (byIdx < 0) byIdx = 0;
        bool asc = AscRadio?.IsChecked == true;
        // Even value = ascending, odd value = descending
        var combined = (SortMode)(byIdx * 2 + (asc ? 0 : 1));
        _working.DefaultSortMode = combined;
        if (!_initializing) _vm.SortMode = combined;
    }

    private void Recursive_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _vm.Recursive = RecursiveCheck.IsChecked == true;
    }

    private void CloudMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection returns early so the working mode is not set to -1.
        if (CloudModeBox.SelectedIndex < 0) return;
        _working.CloudMode = (CloudThumbnailMode)CloudModeBox.SelectedIndex;
        UpdateCloudPreviewCountVisibility();
        if (!_initializing)
            _vm.SetCloudMode(_working.CloudMode);
    }

    private void CloudPreviewCount_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CloudPreviewCountBox.SelectedIndex >= 0)
            _working.CloudPreviewCount = CloudPreviewCounts[CloudPreviewCountBox.SelectedIndex];
    }

    private void UpdateCloudPreviewCountVisibility()
    {
        // The count only matters in Preview mode, so the panel is collapsed for Off and On.
        CloudPreviewCountPanel.Visibility = _working.CloudMode == CloudThumbnailMode.Preview
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShootDepth_Changed(object sender, SelectionChangedEventArgs e)
    {
        int idx = ShootDepthBox.SelectedIndex;
        if (idx < 0) return;
        // The selected index is itself the depth value, so the depth box items must be in
        // ascending order starting at 0.
        _working.DefaultShootDepth = idx;
        if (!_initializing) _vm.ShootDepth = idx;
    }

    /// <summary>
    /// Sums the sizes of the thumbs and ratings folders under the current working cache base on a
    /// pool thread, then writes the result back on the UI thread after the await.
    /// </summary>
    private async Task UpdateCacheSizeAsync()
    {
        string basePath = _working.ResolvedCacheBase;
        CacheSizeText.Text = L.S.Settings_CacheCalculating;

        long totalBytes = await Task.Run(() =>
        {
            long bytes = 0;
            string[] subDirs = [Path.Combine(basePath, "thumbs"), Path.Combine(basePath, "ratings")];
            foreach (string dir in subDirs)
            {
                if (!Directory.Exists(dir)) continue;
                try
                {
                    foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // A file that vanishes or cannot be read is skipped rather than failing
                        // the whole count, and the outer catch does the same for a directory that
                        // cannot be enumerated.
                        try { bytes += new FileInfo(f).Length; }
                        catch { }
                    }
                }
                catch { }
            }
            return bytes;
        });

        // Integer division truncates, so 500 bytes shows as "0 KB" and 1,500,000 bytes shows as "1
        // MB".
        CacheSizeText.Text = totalBytes == 0
            ? L.S.Settings_CacheEmpty
            : totalBytes < 1024 * 1024
                ? $"{totalBytes / 1024} KB"
                : $"{totalBytes / (1024 * 1024)} MB";
    }

    private void BrowseCache_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = L.S.Settings_SelectCacheDialog,
            InitialDirectory = _working.ResolvedCacheBase
        };
        // Only a confirmed choice changes the path. The new folder is then measured right away,
        // while saving still waits for OK.
        if (dialog.ShowDialog(this) == true)
        {
            CachePathBox.Text = dialog.FolderName;
            _working.CacheBasePath = dialog.FolderName;
            _ = UpdateCacheSizeAsync();
        }
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled after clearing, which prevents a second clear while this
        // dialog is open.
        ClearCacheBtn.IsEnabled = false;
        CacheSizeText.Text = L.S.Settings_CacheClearing;
        // The size is measured again only after the view model finishes clearing, so the figure
        // reflects what remains.
        await _vm.ClearCacheAsync();
        await UpdateCacheSizeAsync();
    }

    private void Columns_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the localized Auto text and cannot be parsed, so it is mapped to 0
        // explicitly. The other items are numeric strings.
        if (ColumnsBox.SelectedIndex == 0)
            _working.GridColumns = 0;
        else if (int.TryParse(ColumnsBox.SelectedItem?.ToString(), out int col))
            _working.GridColumns = col;

        // Columns are pushed live even during constructor setup, because this handler does not
        // check _initializing.
        _vm.GridColumns = _working.GridColumns;
    }

    private async void OK_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the sender also signals the Closing handler that OK is in progress.
        if (sender is Button btn)
            btn.IsEnabled = false;

        string newBase = CachePathBox.Text.Trim();
        // A path equal to the default, ignoring case, is stored as null, so the setting keeps
        // following the default location.
        _working.CacheBasePath = string.Equals(newBase, AppSettings.DefaultCacheBase, StringComparison.OrdinalIgnoreCase)
            ? null : newBase;

        _working.SingleWindow = SingleWindowCheck.IsChecked == true;
        _working.ExifEnabled = ExifEnabledCheck.IsChecked == true;

        // Several values are read again from the controls here, so the dialog applies what is
        // shown even if a handler skipped an update.
        _working.CloudMode = (CloudThumbnailMode)Math.Max(0, CloudModeBox.SelectedIndex);
        if (CloudPreviewCountBox.SelectedIndex >= 0)
            _working.CloudPreviewCount = CloudPreviewCounts[CloudPreviewCountBox.SelectedIndex];

        if (ShootDepthBox.SelectedIndex >= 0)
            _working.DefaultShootDepth = ShootDepthBox.SelectedIndex;

        await _vm.ApplySettingsAsync(_working);
        // The window may have closed while ApplySettingsAsync was awaited, so DialogResult is set
        // only if the window is still visible.
        if (IsVisible)
            DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Revert anything applied live
        _vm.GridColumns = _originalGridColumns;
        _vm.SortMode = _originalSort;
        _vm.ShootDepth = _originalDepth;
        _vm.Recursive = _originalRecursive;
        _vm.SetCloudMode(_originalCloudMode);
        _vm.Slideshow.IntervalSeconds = _originalSlideshowInterval;
        _vm.SetCompareCandidateSide(_originalCandidateSide);
        _vm.CompareZoomSync = _originalZoomSync;
        // Setting DialogResult closes the dialog. The working copy is simply dropped, so non-live
        // edits never reach the view model.
        DialogResult = false;
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception from registration is caught and its message shown in the status text
            // instead of escaping the click handler.
            FileAssociation.Register();
            RegisterStatus.Text = L.S.Settings_RegisterSuccess;
        }
        catch (Exception ex)
        {
            RegisterStatus.Text = L.S.Settings_RegisterFailed + ex.Message;
        }
    }

    private void Unregister_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            FileAssociation.Unregister();
            RegisterStatus.Text = L.S.Settings_UnregisterSuccess;
        }
        catch (Exception ex)
        {
            // Unregistration failures reuse the same failure prefix as registration failures.
            RegisterStatus.Text = L.S.Settings_RegisterFailed + ex.Message;
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // Owning the about box keeps it centered on and modal to this dialog.
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
    }

    private void RestartFTU_Click(object sender, RoutedEventArgs e)
    {
        // Takes effect immediately and is not undone by Cancel, since it is not among the captured
        // originals.
        _vm.Onboarding.Restart();
        RestartFTUStatus.Text = FlashView.App.Localization.L.S.Settings_RestartFTU_Confirmation;
    }
}

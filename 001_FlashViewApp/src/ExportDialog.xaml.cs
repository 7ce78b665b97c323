/*
 * Collects export options for a list of image paths, prefilled from AppSettings. The constructor
 * fills every control from settings before setting _ready, so change events raised during setup do
 * not refresh the preview or the Export button early. While the dialog is open, Input_Changed
 * keeps a sample file name and the Export button state in step with the inputs. Export_Click is
 * the only place that sets Result and writes the choices back to settings and saves them. Cancel
 * closes the dialog and leaves Result unset.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FlashView.App.Localization;
using FlashView.App.Services;
using Microsoft.Win32;

namespace FlashView.App;

public partial class ExportDialog : Window
{
    private readonly IReadOnlyList<string> _paths;
    private readonly AppSettings _settings;
    /// <summary>
    /// Until the constructor finishes, Input_Changed returns at once, because setting control
    /// values there can raise change events.
    /// </summary>
    private bool _ready;
    public ExportOptions Result { get; private set; }

    public ExportDialog(IReadOnlyList<string> paths, AppSettings settings)
    {
        InitializeComponent();
        // The window handle exists only once SourceInitialized fires. The DWM return code is
        // discarded, so a failure just leaves the default title bar.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            int on = 1;
            _ = DwmSetWindowAttribute(h, DarkTitleBar.DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
        };
        _paths = paths;
        _settings = settings;
        HeaderText.Text = string.Format(L.S.Export_HeaderCount_Fmt, paths.Count);

        // MRU targets becomes dropdown
        if (settings.ExportTargets.Count > 0)
        {
            var menu = new ContextMenu();
            foreach (var p in settings.ExportTargets)
            {
                var path = p;
                var item = new MenuItem { Header = path };
                item.Click += (_, _) => TargetBox.Text = path;
                menu.Items.Add(item);
            }
            MruBtn.ContextMenu = menu;
            MruBtn.Visibility = Visibility.Visible;
            // The first entry of ExportTargets fills the target box; the menu items can replace it
            // later.
            TargetBox.Text = settings.ExportTargets[0];
        }

        // Any stored mode other than PrefixCounter selects original naming.
        if (settings.ExportNamingMode == (int)ExportNaming.PrefixCounter)
            NamePrefixRadio.IsChecked = true;
        else
            NameOriginalRadio.IsChecked = true;
        PrefixBox.Text = settings.ExportPrefix;
        ResizeCheck.IsChecked = settings.ExportResize;
        PopulateLongEdge();
        PopulateQuality();
        // A stored value missing from the list selects the first item, so a long edge of 1920
        // shows 1024 px.
        SelectComboValue(LongEdgeBox, settings.ExportLongEdge);
        SelectComboValue(QualityBox, settings.ExportJpegQuality);

        _ready = true;
        UpdatePreview();
        UpdateExportEnabled();
    }

    private void PopulateLongEdge()
    {
        AddTagItem(LongEdgeBox, 1024, "Web");
        AddTagItem(LongEdgeBox, 1600, null);
        AddTagItem(LongEdgeBox, 2048, "Social");
        AddTagItem(LongEdgeBox, 2560, "QHD");
        AddTagItem(LongEdgeBox, 3840, "4K");
    }

    private void PopulateQuality()
    {
        AddTagItem(QualityBox, 75, L.S.Export_QLow, unit: false);
        AddTagItem(QualityBox, 85, null, unit: false);
        AddTagItem(QualityBox, 90, null, unit: false);
        AddTagItem(QualityBox, 92, L.S.Export_QRecommended, unit: false);
        AddTagItem(QualityBox, 95, null, unit: false);
        AddTagItem(QualityBox, 100, L.S.Export_QMax, unit: false);
    }

    private static void AddTagItem(ComboBox box, int value, string? label, bool unit = true)
    {
        // Example: value 2048 with label "Social" gives "2048 px · Social" and Tag 2048; quality
        // items omit the "px" unit.
        string text = unit ? $"{value} px" : value.ToString();
        string content = label == null ? text : text + " · " + label;
        box.Items.Add(new ComboBoxItem { Content = content, Tag = value });
    }

    private static void SelectComboValue(ComboBox box, int value)
    {
        foreach (ComboBoxItem i in box.Items)
        {
            // Matching uses the int Tag, not the display text; the first match wins.
            if (i.Tag is int t && t == value) { box.SelectedItem = i; return; }
        }
        if (box.Items.Count > 0) box.SelectedItem = box.Items[0];
    }

    private static int ComboInt(ComboBox box, int fallback)
    {
        // The fallback applies when nothing is selected or the Tag is not an int.
        if (box.SelectedItem is ComboBoxItem c && c.Tag is int i) return i;
        return fallback;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = L.S.Export_SelectTargetTitle,
            InitialDirectory = System.IO.Directory.Exists(TargetBox.Text)
                ? TargetBox.Text : ""
        };
        if (dlg.ShowDialog(this) == true)
            TargetBox.Text = dlg.FolderName;
    }

    private void Mru_Click(object sender, RoutedEventArgs e)
    {
        if (MruBtn.ContextMenu is { } m)
        {
            m.PlacementTarget = MruBtn;
            m.IsOpen = true;
        }
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdatePreview();
        UpdateExportEnabled();
    }

    private void UpdateExportEnabled()
    {
        ExportBtn.IsEnabled = !string.IsNullOrWhiteSpace(TargetBox.Text);
    }

    private void UpdatePreview()
    {
        // An empty path list leaves nothing to preview, and it also keeps _paths[0] from being
        // read.
        if (_paths.Count == 0) { PreviewText.Text = ""; return; }
        var naming = NamePrefixRadio.IsChecked == true ? ExportNaming.PrefixCounter : ExportNaming.Original;
        // The counter is shown fixed at "001". With the prefix "trip", the preview ends in
        // "trip001.jpg" if sanitizing leaves the prefix as it is.
        string dummy = naming == ExportNaming.PrefixCounter
            ? ExportService.SanitizeFileName(PrefixBox.Text) + "001"
            : System.IO.Path.GetFileNameWithoutExtension(_paths[0]);
        PreviewText.Text = L.S.Export_PreviewLabel + " " + dummy + ".jpg";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        string target = TargetBox.Text.Trim();
        // A blank or whitespace-only target returns without closing the dialog.
        if (string.IsNullOrWhiteSpace(target)) return;

        var naming = NamePrefixRadio.IsChecked == true ? ExportNaming.PrefixCounter : ExportNaming.Original;
        int? longEdge = (ResizeCheck.IsChecked == true)
            ? ComboInt(LongEdgeBox, 2048) : (int?)null;
        int quality = ComboInt(QualityBox, 92);

        Result = new ExportOptions(target, naming, PrefixBox.Text, longEdge, quality);

        _settings.TouchExportTarget(target);
        _settings.ExportNamingMode = (int)naming;
        _settings.ExportPrefix = PrefixBox.Text;
        _settings.ExportResize = longEdge.HasValue;
        // With resize off, the stored long edge is left as it was, so the last size chosen is kept
        // for next time.
        if (longEdge.HasValue) _settings.ExportLongEdge = longEdge.Value;
        _settings.ExportJpegQuality = quality;
        _settings.Save();

        // Setting DialogResult closes the dialog opened with ShowDialog, and ShowDialog then
        // returns true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    [DllImport("dwmapi.dll", SetLastError = false)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int value, int size);
}

/*
 * Collects the options for a card import and hands them back as an ImportOptions in Result. The
 * constructor lists removable drives, prefills the controls from AppSettings and only then sets
 * _ready, so change handlers stay silent until the form is complete. Every later input change
 * reruns UpdateState, which rebuilds the label requirement, the problem text, the destination
 * preview and whether Run is enabled. A source change also starts a background scan whose counts
 * feed back into UpdateState when it finishes. Run_Click builds the options, writes them back into
 * the settings and saves them before closing the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using FlashView.App.Services;
using static FlashView.App.Localization.L;
using Microsoft.Win32;

namespace FlashView.App;

/// <summary>
/// Card import: source (a listed card or any folder), destination, folder scheme, label, renaming,
/// verify and eject. Result holds the choices on OK; they are remembered for the next import.
/// </summary>
public partial class ImportDialog : Window
{
    // The placeholders NameTemplate knows; the date ones also work in the label.
    private static readonly string[] Tokens = ["{YYYY}", "{YY}", "{MM}", "{DD}", "{hh}", "{mm}", "{ss}", "{filename}", "{###}"];
    /// <summary>
    /// File name the destination preview expands the rename pattern with, as shot number 1.
    /// </summary>
    private const string SampleName = "IMG_0001";

    public ImportOptions? Result { get; private set; }

    private readonly AppSettings _settings;
    private bool _ready;
    /// <summary>
    /// Each scan takes the next number; a scan that finishes after a newer one has started drops
    /// its result. Example: typing source A and then B gives scans 1 and 2, so if A finishes last,
    /// 1 != 2 and its counts are thrown away.
    /// </summary>
    private int _scanVersion;
    /// <summary>
    /// Null while no scan result exists for the current source; UpdateState then shows no file or
    /// day count and previews with the current time.
    /// </summary>
    private (DateTime? Start, int Count, IReadOnlyList<DateTime> MediaHours)? _scan;

    public ImportDialog(AppSettings settings)
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        _settings = settings;

        var drives = RemovableDrives.List();
        // Picking a drive sets SourceBox.Text, which goes through Source_Changed like typing does.
        DrivesBtn.ContextMenu = Menu(drives.Select(d => (d.Label, d.Root)), root => SourceBox.Text = root);
        DrivesBtn.IsEnabled = drives.Count > 0;
        // Cards with DCIM come first, so the first drive is the likeliest source.
        if (drives.Count > 0) SourceBox.Text = drives[0].Root;

        TargetMru.Attach(MruBtn, TargetBox, settings.ImportTargets);
        TokenBtn.ContextMenu = Menu(Tokens.Select(t => (t, t)), InsertToken);

        NestYearCheck.IsChecked = settings.ImportNestYear;
        NestDateCheck.IsChecked = settings.ImportNestDate;
        SplitByDayCheck.IsChecked = settings.ImportSplitByDay;
        // Any stored hour above zero shows as checked, but the dialog only ever saves 4 or 0, so
        // another stored hour comes back as 4 after the next import.
        DayStartCheck.IsChecked = settings.ImportDayStartHour > 0;
        RenameCheck.IsChecked = settings.ImportRenameFiles;
        PatternBox.Text = settings.ImportRenamePattern;
        VerifyCheck.IsChecked = settings.ImportVerify;
        EjectCheck.IsChecked = settings.ImportEject;

        // The prefills above raised the change handlers while _ready was false; this runs them once.
        _ready = true;
        _ = ScanSourceAsync();
        UpdateState();
    }

    /// <summary>
    /// The same hour feeds both the day count and the folder date, so the info line and the preview
    /// agree.
    /// </summary>
    private int DayStartHour => DayStartCheck.IsChecked == true ? 4 : 0;

    private static ContextMenu Menu(IEnumerable<(string Header, string Value)> entries, Action<string> pick)
    {
        var menu = new ContextMenu();
        foreach (var (header, value) in entries)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => pick(value);
            menu.Items.Add(item);
        }
        return menu;
    }

    private void Drives_Click(object sender, RoutedEventArgs e) => TargetMru.Open(DrivesBtn);
    private void Mru_Click(object sender, RoutedEventArgs e) => TargetMru.Open(MruBtn);
    private void Token_Click(object sender, RoutedEventArgs e) => TargetMru.Open(TokenBtn);

    private void InsertToken(string token)
    {
        // The token goes in at the caret and the caret moves past it, e.g. caret 3 plus "{YY}"
        // ends at 7; focus returns so typing can go on.
        int at = PatternBox.CaretIndex;
        PatternBox.Text = PatternBox.Text.Insert(at, token);
        PatternBox.CaretIndex = at + token.Length;
        PatternBox.Focus();
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e) => Browse(SourceBox, S.Import_SelectSourceTitle);
    private void BrowseTarget_Click(object sender, RoutedEventArgs e) => Browse(TargetBox, S.Export_SelectTargetTitle);

    private void Browse(TextBox box, string title)
    {
        var dlg = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = Directory.Exists(box.Text) ? box.Text : "",
        };
        if (dlg.ShowDialog(this) == true) box.Text = dlg.FolderName;
    }

    private void Source_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _ = ScanSourceAsync();
        UpdateState();
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        UpdateState();
    }

    /// <summary>Counts the source's files and shooting days off the UI thread; a newer source wins.</summary>
    private async Task ScanSourceAsync()
    {
        // The version is taken and the old result cleared before the existence check, so a missing
        // folder also cancels any scan still running.
        int version = ++_scanVersion;
        string root = SourceBox.Text.Trim();
        _scan = null;
        if (!Directory.Exists(root)) return;
        // The scan runs on a pool thread; the await resumes on the UI thread, where the controls
        // and fields may be touched.
        var scan = await Task.Run(() => CardImportService.ScanSource(root));
        if (version != _scanVersion) return;
        _scan = scan;
        UpdateState();
    }

    private void UpdateState()
    {
        bool nestDate = NestDateCheck.IsChecked == true;
        bool rename = RenameCheck.IsChecked == true;
        // Without a date folder the label is the only folder that keeps one import apart.
        bool labelRequired = !nestDate;
        ShootNameLabel.Text = labelRequired ? S.Import_ShootName_Required : S.Import_ShootName;
        PatternPanel.IsEnabled = rename;

        // The day count is added only when the scan found shooting times.
        SourceInfoText.Text = _scan is { } scan
            ? string.Format(S.Import_FileCount_Fmt, scan.Count) + (scan.MediaHours.Count == 0 ? ""
                : " · " + string.Format(S.Import_DayCount_Fmt, CardImportService.CountDays(scan.MediaHours, DayStartHour)))
            : "";

        // The label is checked as a folder name first; the pattern is checked only while renaming,
        // and the first problem found is the one shown.
        string? problem = NameTemplate.Problem(ShootNameBox.Text, file: false)
                          ?? (rename ? NameTemplate.Problem(PatternBox.Text, file: true) : null);
        // A valid pattern without {filename} numbers the shots, which depends on the card's order.
        string? warning = rename && problem is null && !PatternBox.Text.Contains("{filename}")
            ? S.Import_Pattern_CounterWarning : null;
        ProblemText.Text = problem ?? warning ?? "";
        ProblemText.Visibility = ProblemText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The destination as the import builds it, for the oldest shot and a sample file.
        DateTime when = _scan?.Start ?? DateTime.Now;
        string sub = CardImportService.RouteSubfolder(CardImportService.FolderDate(when, DayStartHour),
            NestYearCheck.IsChecked == true, nestDate, ShootNameBox.Text);
        // An invalid pattern or renaming off keeps the sample name, so the preview never shows an
        // expansion that cannot happen.
        string name = rename && problem is null
            ? CardImportService.SanitizeFolderName(NameTemplate.ExpandFileOrOriginal(PatternBox.Text, when, SampleName, 1))
            : SampleName;
        PreviewText.Text = Path.Combine(TargetBox.Text.Trim(), sub, name + ".JPG");

        // Run needs an existing source, a non-blank target, no problem, and a label whenever no
        // date folder is nested.
        RunBtn.IsEnabled = Directory.Exists(SourceBox.Text.Trim())
                           && !string.IsNullOrWhiteSpace(TargetBox.Text)
                           && problem is null
                           && !(labelRequired && string.IsNullOrWhiteSpace(ShootNameBox.Text));
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        string target = TargetBox.Text.Trim();
        // Source, target and label are trimmed, but the pattern is passed as typed.
        Result = new ImportOptions(SourceBox.Text.Trim(), target, ShootNameBox.Text.Trim(), PatternBox.Text,
            DayStartHour, NestYearCheck.IsChecked == true, NestDateCheck.IsChecked == true,
            SplitByDayCheck.IsChecked == true, RenameCheck.IsChecked == true,
            VerifyCheck.IsChecked == true, EjectCheck.IsChecked == true);
        // The choices are remembered before DialogResult closes the window.
        _settings.TouchImportTarget(target);
        _settings.ImportNestYear = Result.NestYear;
        _settings.ImportNestDate = Result.NestDate;
        _settings.ImportSplitByDay = Result.SplitByDay;
        _settings.ImportDayStartHour = Result.DayStartHour;
        _settings.ImportRenameFiles = Result.RenameFiles;
        _settings.ImportRenamePattern = Result.RenamePattern;
        _settings.ImportVerify = Result.Verify;
        _settings.ImportEject = Result.EjectAfterCopy;
        _settings.Save();
        DialogResult = true;
    }

    /// <summary>
    /// Result stays null on cancel, so callers can tell a cancel from an import.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/*
 * Shows a modal dialog that collects a target folder and a verify flag for copying images,
 * prefilled from the saved settings. Earlier targets appear in a drop-down menu on a small button,
 * and the text box supplies the first saved target. Whenever the text changes, the Copy button's
 * enabled state is recomputed. Confirming the dialog does three things: it stores Result, records
 * the folder and the verify choice in the settings, saves them, and closes with a true result.
 * Cancelling closes without setting Result.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using FlashView.App.Services;
using static FlashView.App.Localization.L;
using Microsoft.Win32;

namespace FlashView.App;

public partial class CopyToFolderDialog : Window
{
    public sealed record CopyResult(string TargetDir, bool Verify);
    /// <summary>
    /// Stays null unless Copy_Click ran with a non-blank folder, so callers should read it only
    /// after ShowDialog returns true.
    /// </summary>
    public CopyResult? Result { get; private set; }

    private readonly AppSettings _settings;
    private bool _ready;

    [DllImport("dwmapi.dll", CallingConvention = CallingConvention.StdCall)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public CopyToFolderDialog(int imageCount, AppSettings settings)
    {
        InitializeComponent();
        // The window handle exists only from SourceInitialized onward, so the dark title bar
        // attribute is applied there; its return code is ignored.
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int on = 1; DwmSetWindowAttribute(h, DarkTitleBar.DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, 4);
        };
        _settings = settings;
        HeaderText.Text = string.Format(S.Copy_Header_Fmt, imageCount);

        // 历史目标目录：标题栏 ⌄ 弹出菜单（图标化）；
        if (settings.CopyTargets.Count > 0)
        {
            var menu = new ContextMenu();
            foreach (var path in settings.CopyTargets)
            {
                var item = new MenuItem { Header = path };
                item.Click += (_, _) => TargetBox.Text = path;
                menu.Items.Add(item);
            }
            MruBtn.ContextMenu = menu;
            MruBtn.Visibility = Visibility.Visible;
            // Prefills the box with the first saved target.
            TargetBox.Text = settings.CopyTargets[0];
        }
        VerifyCheck.IsChecked = settings.CopyVerify;
        // Setting the text and checkbox above can raise Input_Changed, which skips work until this
        // flag is set; one explicit update follows.
        _ready = true;
        UpdateCopyEnabled();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = S.Export_SelectTargetTitle,
            InitialDirectory = Directory.Exists(TargetBox.Text) ? TargetBox.Text : "",
        };
        if (dlg.ShowDialog(this) == true) TargetBox.Text = dlg.FolderName;
    }

    private void Mru_Click(object sender, RoutedEventArgs e)
    {
        if (MruBtn.ContextMenu is { } menu)
        {
            // Anchors and opens the menu on a left click, since a ContextMenu otherwise opens only
            // on right click.
            menu.PlacementTarget = MruBtn;
            menu.IsOpen = true;
        }
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return; // 先于 _ready 的调用跳过
        UpdateCopyEnabled();
    }

    private void UpdateCopyEnabled() =>
        CopyBtn.IsEnabled = !string.IsNullOrWhiteSpace(TargetBox.Text);

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var dir = TargetBox.Text.Trim();
        // Whitespace-only text trims to empty and is rejected here as a second guard behind the
        // disabled button.
        if (string.IsNullOrWhiteSpace(dir)) return;
        Result = new CopyResult(dir, VerifyCheck.IsChecked == true);
        // 记住目标目录（最近在前）与校验开关
        _settings.TouchCopyTarget(dir);
        _settings.CopyVerify = VerifyCheck.IsChecked == true;
        _settings.Save();
        // Setting DialogResult closes the window and makes ShowDialog return this value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

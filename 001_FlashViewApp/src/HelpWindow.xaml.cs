using System.Windows;
using System.Windows.Input;

namespace FlashView.App;

/// <summary>Shortcut cheat sheet, closed by Escape, F1 or ?.</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        // Window styling waits for SourceInitialized because the HWND and the work-area
        // measurement are not usable before it; the 240 floor keeps the sheet usable on a very
        // short desktop.
        SourceInitialized += (_, _) =>
        {
            Services.DarkTitleBar.Apply(this);
            // Capped to the work area so the sheet is not clipped on a small desktop.
            MaxHeight = Math.Max(240, SystemParameters.WorkArea.Height - 96);
        };
        // A click outside the sheet deactivates it, which closes it as its footer says; the flag
        // keeps the deactivation that closing itself causes from closing twice.
        bool closing = false;
        Closing += (_, _) => closing = true;
        Deactivated += (_, _) => { if (!closing) Close(); };
    }

    // Escape or F1 closes the sheet.
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Handled before base so the key does not also reach the owner's shortcut handling.
        if (e.Key is Key.Escape or Key.F1)
        {
            Close();
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    // '?' is matched as typed text, so it closes the sheet on any keyboard layout.
    protected override void OnPreviewTextInput(System.Windows.Input.TextCompositionEventArgs e)
    {
        // Compared as text, so Shift+/ and layout variants all arrive as "?".
        if (e.Text == "?")
        {
            Close();
            e.Handled = true;
            return;
        }
        base.OnPreviewTextInput(e);
    }
}

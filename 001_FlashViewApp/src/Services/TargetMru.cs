/*
 * Builds a button's drop-down of send targets: Attach fills the menu, shows the button and
 * preselects the first entry, and Open later pops that menu up.
 */
using System.Windows;
using System.Windows.Controls;

namespace FlashView.App.Services;

/// <summary>Send targets ride a small drop-down: MRU order, first entry preselected, picking one fills the field.</summary>
public static class TargetMru
{
    public static void Attach(Button button, TextBox target, IReadOnlyList<string> targets)
    {
        // An empty list leaves the button, menu and field untouched.
        if (targets.Count == 0) return;
        var menu = new ContextMenu();
        foreach (string path in targets)
        {
            var item = new MenuItem { Header = path };
            item.Click += (_, _) => target.Text = path;
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        button.Visibility = Visibility.Visible;
        target.Text = targets[0];
    }

    public static void Open(Button button)
    {
        if (button.ContextMenu is ContextMenu menu)
        {
            // Anchors the menu to the button so it opens there rather than at the pointer.
            menu.PlacementTarget = button;
            menu.IsOpen = true;
        }
    }
}

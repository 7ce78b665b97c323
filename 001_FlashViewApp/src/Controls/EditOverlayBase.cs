using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace FlashView.App.Controls;

/// <summary>
/// Shared gesture plumbing for the edit overlays: hover cursor, drag threshold, mouse capture release,
/// and the frozen ink for the handles.
/// Subclasses own: the anchor hit test, handle geometry, their drawing pass, and
/// delivery of the result to the panel.
/// </summary>
public abstract class EditOverlayBase : FrameworkElement
{
    /// <summary>
    /// Handle side and hit radius in device-independent units; the tolerance exceeds the half-size
    /// so handles are easy to grab.
    /// </summary>
    protected const double HandleSize = 8;
    protected const double HitTolerance = 10;

    // Called when mouse capture is lost, so a running gesture ends cleanly.
    protected abstract void EndGesture();

    /// <summary>
    /// Freezes shared drawing ink once.
    /// </summary>
    protected static Brush Freeze(Brush b) { b.Freeze(); return b; }
    protected static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    protected EditOverlayBase()
    {
        Focusable = false;
        Cursor = Cursors.Cross;
    }

    // Assigns Cursor only when it changes, avoiding a property invalidation on every call.
    protected void SetHoverCursor(Cursor desired)
    {
        // Cursors are shared singletons, so reference equality is enough to detect no change.
        if (ReferenceEquals(desired, _hoverCursor)) return;
        _hoverCursor = desired;
        Cursor = desired;
    }
    private Cursor _hoverCursor = Cursors.Cross;

    /// <summary>
    /// Either axis alone reaching the system drag distance starts a drag; e.g. 4 px across with a 4
    /// px minimum passes.
    /// </summary>
    protected static bool PassedDragThreshold(Point start, Point pos) =>
        Math.Abs(pos.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance ||
        Math.Abs(pos.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;

    /// <summary>
    /// Sealed so every overlay ends a press through capture release, which in turn raises
    /// LostMouseCapture.
    /// </summary>
    protected sealed override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Release, a focus change or another capture all end the gesture here, through one path.
    /// </summary>
    protected sealed override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndGesture();
    }

    // One pen/brush pair shared by every overlay's handles.
    protected static readonly Brush HandleBrush = Freeze(new SolidColorBrush(Colors.White));
    /// <summary>
    /// Alpha 204 of 255 gives about 80 percent opaque black outlines; frozen ink can be shared
    /// across threads and overlays.
    /// </summary>
    protected static readonly Pen HandlePen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(204, 0, 0, 0)), 1));
}

/*
 * Displays EXIF data in a panel that shows either an empty hint or the data rows. The panel can be
 * dragged by its handle inside a parent Canvas. The host learns the final position through
 * PositionChanged when the drag ends, and learns of a close request through CloseRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FlashView.Core.Domain;

namespace FlashView.App;

public partial class ExifPanel : UserControl
{
    private bool _dragging;
    private Point _dragOffset;

    /// <summary>
    /// Raised once per drag, on mouse-up, with the final Canvas left and top.
    /// </summary>
    public event Action<double, double>? PositionChanged;
    public event Action? CloseRequested;

    public ExifPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => UpdateEmptyHint();
        Loaded += (_, _) => UpdateEmptyHint();
    }

    private void UpdateEmptyHint()
    {
        var data = DataContext as ExifData;
        // A DataContext that is null or not ExifData is treated as empty.
        bool empty = data == null || !data.HasAny;
        EmptyHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        Rows.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = true;
        // The grab point within the panel is kept so the panel does not jump to put its corner
        // under the cursor.
        _dragOffset = e.GetPosition(this);
        // Capturing keeps move and up events arriving even when the pointer leaves the handle.
        DragHandle.CaptureMouse();
        e.Handled = true;
    }

    private void DragHandle_MouseMove(object sender, MouseEventArgs e)
    {
        // Dragging only repositions the panel when it sits directly in a Canvas.
        if (!_dragging || Parent is not Canvas canvas) return;

        var pos = e.GetPosition(canvas);
        var newLeft = pos.X - _dragOffset.X;
        var newTop = pos.Y - _dragOffset.Y;

        // 限制在 Canvas 边界内
        newLeft = Math.Max(0, Math.Min(newLeft, canvas.ActualWidth - ActualWidth));
        // Example: with a canvas 800 wide and a panel 300 wide, left is clamped to 0..500; a panel
        // larger than the canvas is pinned at 0.
        newTop = Math.Max(0, Math.Min(newTop, canvas.ActualHeight - ActualHeight));

        Canvas.SetLeft(this, newLeft);
        Canvas.SetTop(this, newTop);
    }

    private void DragHandle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        DragHandle.ReleaseMouseCapture();
        PositionChanged?.Invoke(Canvas.GetLeft(this), Canvas.GetTop(this));
        e.Handled = true;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }
}

/*
 * Lets the user drag a line across the control. When the drag ends, LineDrawn reports the angle
 * StraightenMath.LevelAngleDegrees computes from the line's two end points. A press captures the
 * mouse and records both points, each move updates the end point and repaints, and releasing or
 * losing capture runs FinishGesture. OnRender draws an optional thirds grid and, while dragging,
 * the line with round end markers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FlashView.Core.Editing;

namespace FlashView.App.Controls;

/// <summary>
/// 拉直模式的交互层：用户沿图中应水平（或竖直）的物体拖一条线，
/// 松手后通过 <see cref="LineDrawn"/> 报告需要旋转的角度。可选显示三分线网格。
/// </summary>
public sealed class StraightenOverlay : FrameworkElement
{
    private static readonly Pen GridPen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF)), 1.0));
    private static readonly Pen LinePen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0xF0, 0x30, 0xC0, 0xFF)), 2.0));
    private static readonly Brush EndBrush = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Pen EndPen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)), 1.0));

    private bool _dragging;
    private Point _p0;
    private Point _p1;
    private bool _showGrid = true;

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    public StraightenOverlay()
    {
        Focusable = false;
        Cursor = Cursors.Cross;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Whether the 'rule of thirds' grid is shown.</summary>
    public bool ShowGrid
    {
        get => _showGrid;
        set
        {
            if (_showGrid == value) return;
            _showGrid = value;
            InvalidateVisual();
        }
    }

    /// <summary>松手时若拖出的线足够长，报告使该线水平/竖直所需的角度（度）。</summary>
    public event Action<double>? LineDrawn;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Both end points start at the press position, so a release without movement gives a
        // zero-length line.
        _p0 = _p1 = e.GetPosition(this);
        _dragging = true;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_dragging) return;
        _p1 = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) => FinishGesture();

    private void FinishGesture()
    {
        // This returns early when no drag is active, so a capture loss without a preceding press
        // reports nothing.
        if (!_dragging) return;
        _dragging = false;
        double dx = _p1.X - _p0.X;
        double dy = _p1.Y - _p0.Y;
        // The line must reach the system drag distance on some axis and be longer than 2 pixels on
        // some axis. Example: a 1-pixel jitter reports no angle.
        bool pastDragThreshold = Math.Abs(dx) >= SystemParameters.MinimumHorizontalDragDistance ||
                                 Math.Abs(dy) >= SystemParameters.MinimumVerticalDragDistance;
        if (pastDragThreshold && (Math.Abs(dx) > 2 || Math.Abs(dy) > 2))
            LineDrawn?.Invoke(StraightenMath.LevelAngleDegrees(_p0.X, _p0.Y, _p1.X, _p1.Y));
        // With _dragging now false, this repaint removes the line and keeps only the grid.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // 透明底让整块区域可命中。
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        if (_showGrid)
        {
            for (int i = 1; i <= 2; i++)
            {
                // For i = 1 and i = 2, the lines fall at one third and two thirds of each
                // dimension.
                double x = w * i / 3;
                double y = h * i / 3;
                dc.DrawLine(GridPen, new Point(x, 0), new Point(x, h));
                dc.DrawLine(GridPen, new Point(0, y), new Point(w, y));
            }
        }

        if (_dragging)
        {
            dc.DrawLine(LinePen, _p0, _p1);
            dc.DrawEllipse(EndBrush, EndPen, _p0, 3.5, 3.5);
            dc.DrawEllipse(EndBrush, EndPen, _p1, 3.5, 3.5);
        }
    }
}

/*
 * Lets the user draw, select, move, resize, rotate and delete rectangular redaction regions. Each
 * region's centre, size and angle are stored with position and size divided by the control's width
 * on both axes. Disp converts a region to display pixels for every hit test and render, and Norm
 * converts it back after each edit. A left press picks one gesture by priority (delete button, a
 * handle of the selected region, the topmost region body, then blank space) and captures the
 * mouse. OnMouseMove then rewrites the affected region from the press-time copy. Releasing or
 * losing capture ends the gesture in FinishGesture, which raises RegionsChanged with a copy of the
 * list only when something was edited.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using FlashView.Core.Editing;

namespace FlashView.App.Controls;

/// <summary>
/// 涂改模式下的交互层。持有若干矩形涂改区（中心点、宽高、旋转角，均按控件宽度归一化）。
/// 支持拖出新矩形、单击选中、拖动移动、8 个手柄缩放、顶边外侧手柄旋转，
/// 以及选中框右上角的删除按钮。在空白处单击（未拖出新框）会取消选中。
/// </summary>
public sealed class RedactOverlay : FrameworkElement
{
    private const double HandleSize = 8;
    private const double HitTolerance = 10;
    private const double RotateStalk = 22;
    private const double RotateHitRadius = 11;
    private const double DeleteOffset = 15;
    private const double DeleteHitRadius = 11;

    private static readonly Brush FillBrush = Brushes.Transparent;
    private static readonly Brush HandleBrush = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Brush DeleteBrush = Freeze(new SolidColorBrush(Color.FromArgb(0xE0, 0xC8, 0x3A, 0x2E)));
    private static readonly Pen FramePen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), 1.0));
    private static readonly Pen SelPen = FreezePen(new Pen(Brushes.White, 1.6));
    private static readonly Pen HandlePen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)), 1.0));
    private static readonly Pen DeleteCrossPen = FreezePen(new Pen(Brushes.White, 1.4));

    private readonly List<RedactRegion> _regions = new();
    /// <summary>
    /// _selected indexes _regions, and -1 means no selection. Every reader also checks it against
    /// Count.
    /// </summary>
    private int _selected = -1;
    private Cursor _hoverCursor = Cursors.Cross;

    /// <summary>
    /// _drag names the handle being dragged, and _creating marks a drag that is sizing a new
    /// region. _pendingCreate marks a blank-space press that has not yet moved past the drag
    /// threshold. _changed records whether this gesture edited anything. _dragStartRegion is held
    /// in display pixels.
    /// </summary>
    private RedactHandle _drag;
    private bool _creating;
    private bool _pendingCreate;
    private bool _changed;
    private Point _dragStartDisp;
    private RedactRegion _dragStartRegion;

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    public RedactOverlay()
    {
        Focusable = false;
        Cursor = Cursors.Cross;
        // Stored regions scale with the width, so a resize only needs a repaint.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>涂改区列表在一次手势结束或删除/清空后发生变化时触发（归一化坐标的快照）。</summary>
    public event Action<IReadOnlyList<RedactRegion>>? RegionsChanged;

    public IReadOnlyList<RedactRegion> Regions => _regions;

    public void Clear()
    {
        // With nothing to clear, no event is raised.
        if (_regions.Count == 0 && _selected < 0) return;
        _regions.Clear();
        _selected = -1;
        RegionsChanged?.Invoke(Snapshot());
        InvalidateVisual();
    }

    /// <summary>由外部恢复涂改区列表，不触发 <see cref="RegionsChanged"/>。</summary>
    public void SetRegions(IEnumerable<RedactRegion> regions)
    {
        int previousSelected = _selected;
        int previousCount = _regions.Count;
        _regions.Clear();
        _regions.AddRange(regions);
        // The selection survives only when the count is unchanged and the old index is still
        // valid. Otherwise the last region is selected, which gives -1 for an empty list.
        _selected = _regions.Count == previousCount && previousSelected >= 0 && previousSelected < _regions.Count
            ? previousSelected
            : _regions.Count - 1;
        InvalidateVisual();
    }

    public bool DeleteSelected()
    {
        if (_selected < 0 || _selected >= _regions.Count) return false;
        _regions.RemoveAt(_selected);
        // After a delete, the last remaining region becomes selected, or none when the list is
        // empty.
        _selected = _regions.Count - 1;
        RegionsChanged?.Invoke(Snapshot());
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Listeners get a copy of the list, so later edits to _regions do not change what they
    /// received.
    /// </summary>
    private List<RedactRegion> Snapshot() => new(_regions);

    // 归一化 ↔ 显示坐标的比例（两个轴都按宽度）。
    private double Sc => ActualWidth > 0 ? ActualWidth : 1;

    /// <summary>
    /// Both axes use Sc, the width (or 1 while the control has no width), so a region keeps its
    /// aspect ratio. Example: at width 800, Cx 0.5 and Cy 0.25 map to (400, 200).
    /// </summary>
    private RedactRegion Disp(RedactRegion n)
        => new(n.Cx * Sc, n.Cy * Sc, n.Width * Sc, n.Height * Sc, n.Angle);

    private RedactRegion Norm(RedactRegion d)
        => new(d.Cx / Sc, d.Cy / Sc, d.Width / Sc, d.Height / Sc, d.Angle);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // The per-gesture flags are reset on every press.
        _changed = false;
        _pendingCreate = false;

        // The delete button is tested before the handles, so it wins where the two overlap.
        if (_selected >= 0 && _selected < _regions.Count && HitDeleteButton(Disp(_regions[_selected]), p))
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }

        if (_selected >= 0 && _selected < _regions.Count)
        {
            var handle = HitHandles(Disp(_regions[_selected]), p);
            if (handle != RedactHandle.None)
            {
                _drag = handle;
                _creating = false;
                _dragStartDisp = p;
                // The drag keeps the press point and a display-space copy of the region. Each move
                // is computed from these rather than from the previous move, so errors do not
                // accumulate.
                _dragStartRegion = Disp(_regions[_selected]);
                CaptureMouse();
                e.Handled = true;
                return;
            }
        }

        // Searching from the end picks the last-drawn region, which OnRender paints on top.
        for (int i = _regions.Count - 1; i >= 0; i--)
        {
            if (RedactMath.Contains(Disp(_regions[i]), p.X, p.Y))
            {
                _selected = i;
                _drag = RedactHandle.Move;
                _creating = false;
                _dragStartDisp = p;
                _dragStartRegion = Disp(_regions[i]);
                // Capturing keeps the moves and the release coming here even when the pointer
                // leaves the control.
                CaptureMouse();
                InvalidateVisual();
                e.Handled = true;
                return;
            }
        }

        // 空白处按下：先不建框，移动超过系统拖动阈值后才创建。
        _pendingCreate = true;
        _dragStartDisp = p;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);

        // Without capture only the hover cursor is updated, and it is assigned only when it
        // changes.
        if (!IsMouseCaptured)
        {
            Cursor cursor;
            if (_selected >= 0 && _selected < _regions.Count)
            {
                var disp = Disp(_regions[_selected]);
                // Outside every handle, CursorFor(None) falls back to the cross.
                cursor = HitDeleteButton(disp, p) ? Cursors.Arrow : CursorFor(HitHandles(disp, p));
            }
            else
            {
                cursor = Cursors.Cross;
            }
            if (!ReferenceEquals(cursor, _hoverCursor))
            {
                _hoverCursor = cursor;
                Cursor = cursor;
            }
            return;
        }

        if (_pendingCreate)
        {
            // Below the system drag distance on both axes, the press still counts as a click.
            if (Math.Abs(p.X - _dragStartDisp.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragStartDisp.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // The new region spans from the press point to the current point and is stored
            // normalized. Later moves rebuild it from the same press point through the _creating
            // branch.
            _regions.Add(Norm(RedactMath.CreateFromDrag(_dragStartDisp.X, _dragStartDisp.Y, p.X, p.Y)));
            _selected = _regions.Count - 1;
            _creating = true;
            _pendingCreate = false;
            _changed = true;
            InvalidateVisual();
            return;
        }

        if (_selected < 0 || _selected >= _regions.Count) return;

        RedactRegion updated;
        if (_creating)
            updated = RedactMath.CreateFromDrag(_dragStartDisp.X, _dragStartDisp.Y, p.X, p.Y);
        else if (_drag == RedactHandle.Move)
            updated = RedactMath.Move(_dragStartRegion, p.X - _dragStartDisp.X, p.Y - _dragStartDisp.Y);
        else if (_drag == RedactHandle.Rotate)
            updated = RedactMath.Rotate(_dragStartRegion, p.X, p.Y);
        else if (_drag != RedactHandle.None)
            updated = RedactMath.Resize(_dragStartRegion, _drag, p.X, p.Y);
        else
            return;

        // Edits are computed in display pixels and converted back before being stored.
        _regions[_selected] = Norm(updated);
        _changed = true;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        // Releasing capture raises OnLostMouseCapture, which ends the gesture. A capture lost any
        // other way ends it the same way.
        ReleaseMouseCapture();
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e) => FinishGesture();

    private void FinishGesture()
    {
        // The flags are read before they are reset below.
        bool wasPendingCreate = _pendingCreate;
        bool changed = _changed;
        _creating = false;
        _pendingCreate = false;
        _drag = RedactHandle.None;
        _changed = false;

        // A pending create that never passed the threshold is a click on blank space.
        if (wasPendingCreate)
        {
            // 空白处单击：取消选中。
            if (_selected != -1)
            {
                _selected = -1;
                InvalidateVisual();
            }
            return;
        }

        // A click that only selects a region changes nothing and raises no event.
        if (changed)
            RegionsChanged?.Invoke(Snapshot());
    }

    private RedactHandle HitHandles(RedactRegion displayRegion, Point display)
    {
        // Corners are used here in the order top-left, top-right, bottom-right, bottom-left of the
        // rotated rectangle.
        var corners = RedactMath.Corners(displayRegion);
        var tl = new Point(corners[0].Item1, corners[0].Item2);
        var tr = new Point(corners[1].Item1, corners[1].Item2);
        var br = new Point(corners[2].Item1, corners[2].Item2);
        var bl = new Point(corners[3].Item1, corners[3].Item2);

        var topMid = Mid(tl, tr);
        var normal = OutwardNormal(tl, tr);
        var rotateKnob = new Point(topMid.X + normal.X * RotateStalk, topMid.Y + normal.Y * RotateStalk);
        // The rotate knob is tested first, then the corners, then the edge midpoints. On a small
        // region where a corner and a midpoint are both within 10 pixels, the corner wins.
        if ((display - rotateKnob).Length <= RotateHitRadius) return RedactHandle.Rotate;

        if (Near(display, tl)) return RedactHandle.TopLeft;
        if (Near(display, tr)) return RedactHandle.TopRight;
        if (Near(display, br)) return RedactHandle.BottomRight;
        if (Near(display, bl)) return RedactHandle.BottomLeft;
        if (Near(display, Mid(tl, tr))) return RedactHandle.Top;
        if (Near(display, Mid(tr, br))) return RedactHandle.Right;
        if (Near(display, Mid(br, bl))) return RedactHandle.Bottom;
        if (Near(display, Mid(bl, tl))) return RedactHandle.Left;
        return RedactHandle.None;
    }

    private static bool Near(Point a, Point b) => (a - b).Length <= HitTolerance;

    private static Point Mid(Point a, Point b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    private bool HitDeleteButton(RedactRegion displayRegion, Point display)
        => (display - DeleteButtonPos(displayRegion)).Length <= DeleteHitRadius;

    // 删除按钮位于右上角沿中心→角方向外移 DeleteOffset 处。
    private static Point DeleteButtonPos(RedactRegion displayRegion)
    {
        var corners = RedactMath.Corners(displayRegion);
        var corner = new Point(corners[1].Item1, corners[1].Item2);
        var center = new Point(displayRegion.Cx, displayRegion.Cy);
        var dir = corner - center;
        // For a zero-size region the direction is undefined, so the button sits on the corner
        // itself.
        if (dir.Length < 1e-6) return corner;
        dir.Normalize();
        // Example: an unrotated 100-pixel square gives direction (0.707, −0.707), which places the
        // button about (10.6, −10.6) pixels beyond the top-right corner.
        return corner + dir * DeleteOffset;
    }

    private static Vector OutwardNormal(Point a, Point b)
    {
        var edge = b - a;
        // Turning the edge vector a quarter turn gives (ey, −ex). For an unrotated top edge (w, 0)
        // that is (0, −1), upward on screen, so the knob sits 22 pixels above the top midpoint.
        var n = new Vector(edge.Y, -edge.X);
        // A zero-length edge falls back to straight up.
        if (n.Length < 1e-6) return new Vector(0, -1);
        n.Normalize();
        return n;
    }

    private static Cursor CursorFor(RedactHandle h) => h switch
    {
        RedactHandle.BottomRight or RedactHandle.TopLeft => Cursors.SizeNWSE,
        RedactHandle.TopRight or RedactHandle.BottomLeft => Cursors.SizeNESW,
        RedactHandle.Top or RedactHandle.Bottom => Cursors.SizeNS,
        RedactHandle.Right or RedactHandle.Left => Cursors.SizeWE,
        RedactHandle.Rotate => Cursors.Hand,
        _ => Cursors.Cross,
    };

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // 透明底让整块区域可命中。
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

        // Regions are drawn in list order, so later ones cover earlier ones, matching the reverse
        // search in OnMouseLeftButtonDown.
        for (int i = 0; i < _regions.Count; i++)
        {
            var corners = RedactMath.Corners(Disp(_regions[i]));
            var pts = new[]
            {
                new Point(corners[0].Item1, corners[0].Item2),
                new Point(corners[1].Item1, corners[1].Item2),
                new Point(corners[2].Item1, corners[2].Item2),
                new Point(corners[3].Item1, corners[3].Item2),
            };
            bool selected = i == _selected;

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(pts[0], isFilled: true, isClosed: true);
                ctx.PolyLineTo(new[] { pts[1], pts[2], pts[3] }, isStroked: true, isSmoothJoin: false);
            }
            geo.Freeze();
            dc.DrawGeometry(FillBrush, selected ? SelPen : FramePen, geo);

            if (!selected) continue;

            var topMid = Mid(pts[0], pts[1]);
            var normal = OutwardNormal(pts[0], pts[1]);
            // The knob position repeats the calculation in HitHandles, so the drawn knob and its
            // hit area coincide.
            var knob = new Point(topMid.X + normal.X * RotateStalk, topMid.Y + normal.Y * RotateStalk);
            dc.DrawLine(FramePen, topMid, knob);
            dc.DrawEllipse(HandleBrush, HandlePen, knob, HandleSize / 2, HandleSize / 2);

            foreach (var hp in new[]
            {
                pts[0], pts[1], pts[2], pts[3],
                Mid(pts[0], pts[1]), Mid(pts[1], pts[2]), Mid(pts[2], pts[3]), Mid(pts[3], pts[0]),
            })
            {
                dc.DrawRectangle(HandleBrush, HandlePen,
                    new Rect(hp.X - HandleSize / 2, hp.Y - HandleSize / 2, HandleSize, HandleSize));
            }

            var del = DeleteButtonPos(Disp(_regions[i]));
            // The drawn button has radius 5.5 while its hit radius is 11, so the target is larger
            // than it looks. The cross arms reach 3 pixels from the centre.
            double radius = 5.5;
            dc.DrawEllipse(DeleteBrush, HandlePen, del, radius, radius);
            double arm = radius - 2.5;
            dc.DrawLine(DeleteCrossPen, new Point(del.X - arm, del.Y - arm), new Point(del.X + arm, del.Y + arm));
            dc.DrawLine(DeleteCrossPen, new Point(del.X - arm, del.Y + arm), new Point(del.X + arm, del.Y - arm));
        }
    }
}

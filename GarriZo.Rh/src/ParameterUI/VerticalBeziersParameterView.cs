/*
 * Shows a VerticalBeziersParameter as a curve-count drop-down above a 220-pixel square canvas.
 * Each curve has four points whose horizontal offsets can be dragged with the mouse. Drag state
 * (hit kind, curve, start offset, start mouse) lives on the parameter itself, and so do references
 * to the drop-down and canvas, which the parameter's Draw uses. Mouse-down picks a point,
 * mouse-move rewrites its offset and only repaints, and mouse-up raises Changed and requests a
 * rebuild. TearDownInternal, registered at build time, undoes every subscription and clears the
 * shared references.
 */
using System;
using GarriZo.MassingUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.Rh;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.ParameterUI
{
  /// <summary>
  /// Eto UI for <see cref="VerticalBeziersParameter"/>.
  /// Draws a square canvas showing vertical Bezier curves whose control point x-offsets
  /// are dragged; rebuild is deferred to mouse-up so drags stay interactive.
  /// </summary>
  public sealed class VerticalBeziersParameterView : ParameterView
  {
    /// <summary>
    /// All five fields are set by BuildContent and cleared by TearDownInternal, so each handler
    /// first checks them for null.
    /// </summary>
    VerticalBeziersParameter _p;
    Action<object> _rebuildCallback;

    DropDown _countDrop;
    Drawable _canvas;

    /// <summary>
    /// The handler delegates are kept so teardown can remove the exact instances that were added.
    /// </summary>
    EventHandler<EventArgs> _onCountChanged;
    EventHandler<PaintEventArgs> _onPaint;
    EventHandler<MouseEventArgs> _onMouseDown;
    EventHandler<MouseEventArgs> _onMouseMove;
    EventHandler<MouseEventArgs> _onMouseUp;

    public VerticalBeziersParameterView(IUIParameter parameter) : base(parameter) { }

    public override void BuildContent(StackLayout paramLayout, Action<object> rebuildCallback)
    {
      // For any other parameter type nothing is built and no teardown is registered.
      _p = Parameter as VerticalBeziersParameter;
      if (_p == null) return;

      _rebuildCallback = rebuildCallback;

      var lbl = new Label
      {
        Text = _p.Label,
        Font = SystemFonts.Bold(),
        VerticalAlignment = VerticalAlignment.Center
      };

      // Item order must match IndexForCount and CountForIndex, which map between selected index
      // and curve count.
      _countDrop = new DropDown();
      _countDrop.Items.Add("2");
      _countDrop.Items.Add("4");
      _countDrop.Items.Add("6");
      _countDrop.Items.Add("8");
      _countDrop.SelectedIndex = VerticalBeziersParameter.IndexForCount(_p.CurveCount);
      _onCountChanged = OnCountChanged;
      _countDrop.SelectedIndexChanged += _onCountChanged;
      // The parameter holds the widget too. Teardown clears this only if it still points at this
      // instance.
      _p._countDrop = _countDrop;

      var countRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Items = { new Label { Text = "Curves:" }, _countDrop }
      };

      _canvas = new Drawable
      {
        Size = new Size(220, 220),
        BackgroundColor = UiTheme.SectionBackground
      };
      _canvas.CanFocus = true;

      _p._canvas = _canvas;

      _onPaint = OnPaint;
      _canvas.Paint += _onPaint;

      _onMouseDown = OnMouseDown;
      _canvas.MouseDown += _onMouseDown;

      _onMouseMove = OnMouseMove;
      _canvas.MouseMove += _onMouseMove;

      _onMouseUp = OnMouseUp;
      _canvas.MouseUp += _onMouseUp;

      // Teardown is registered only after every handler is attached, so it can remove all of them.
      RegisterTeardown(TearDownInternal);

      paramLayout.Items.Add(new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 6,
        Items = { lbl, countRow, _canvas }
      });
    }

    void OnCountChanged(object sender, EventArgs e)
    {
      var p = _p;
      if (p == null) return;
      if (_countDrop == null) return;

      RunUiGuarded("VerticalBezierParameterView.CountChanged", () =>
      {
        // Sets the count, raises Changed, then asks for a rebuild. The second action passed to
        // RunUiGuarded resets the selection to the parameter's current count.
        int count = VerticalBeziersParameter.CountForIndex(_countDrop.SelectedIndex);
        p.SetCurveCount(count);
        p.Changed();
        ParameterViewRebuildHelpers.RequestRebuild(
          "VerticalBezierParameterView.CountChangedRebuild",
          p.Parent,
          _rebuildCallback,
          markFacadePendingRebuild: false);
      },
      () =>
      {
        if (_countDrop != null)
          _countDrop.SelectedIndex = VerticalBeziersParameter.IndexForCount(p.CurveCount);
      });
    }

    void OnPaint(object sender, PaintEventArgs e)
    {
      var p = _p;
      if (p == null) return;
      if (_canvas == null) return;

      p.Draw(e.Graphics, _canvas);
    }

    /// <summary>
    /// Unsubscribes the drop-down and canvas handlers and clears the parameter's
    /// references to these widgets.
    /// </summary>
    void TearDownInternal()
    {
      var count = _countDrop;
      var onCount = _onCountChanged;
      if (count != null && onCount != null) count.SelectedIndexChanged -= onCount;
      _onCountChanged = null;

      var canvas = _canvas;
      var onPaint = _onPaint;
      var onMouseDown = _onMouseDown;
      var onMouseMove = _onMouseMove;
      var onMouseUp = _onMouseUp;
      if (canvas != null)
      {
        if (onPaint != null) canvas.Paint -= onPaint;
        if (onMouseDown != null) canvas.MouseDown -= onMouseDown;
        if (onMouseMove != null) canvas.MouseMove -= onMouseMove;
        if (onMouseUp != null) canvas.MouseUp -= onMouseUp;
      }
      _onPaint = null;
      _onMouseDown = null;
      _onMouseMove = null;
      _onMouseUp = null;

      var p = _p;
      if (p != null)
      {
        // ReferenceEquals keeps a newer view's widgets in place if one has already replaced these
        // on the shared parameter.
        if (ReferenceEquals(p._canvas, canvas)) p._canvas = null;
        if (ReferenceEquals(p._countDrop, count)) p._countDrop = null;
      }

      _canvas = null;
      _countDrop = null;
      _rebuildCallback = null;
      _p = null;
    }

    // -- Input handling (no parameter event raised during drag) ----------

    void OnMouseDown(object sender, MouseEventArgs e)
    {
      var p = _p;
      if (p == null) return;
      if (_canvas == null) return;

      // If editing cannot start, any pending hit is cleared and the canvas repainted, so no drag
      // begins.
      if (!ParameterViewRebuildHelpers.TryBeginParameterEdit(
            "VerticalBezierParameterView.OnMouseDown",
            p.Parent))
      {
        p._hit = VerticalBeziersParameter.HitKind.None;
        p._hitCurve = -1;
        _canvas.Cursor = Cursors.Default;
        _canvas.Invalidate();
        return;
      }

      _canvas.Focus();

      var size = new RectangleF(0, 0, _canvas.Width, _canvas.Height);

      p._hit = VerticalBeziersParameter.HitKind.None;
      p._hitCurve = -1;

      // Tests curves in order, and within each curve start, first control, second control, then
      // end. The first point within 8 pixels wins. Control points sit at one third and two thirds
      // of the height.
      for (int c = 0; c < p._curves.Count; c++)
      {
        var curve = p._curves[c];
        var pStart = VerticalBeziersParameter.ToPixel(new PointF(curve.X0, 0f), size);
        var pCp1 = VerticalBeziersParameter.ToPixel(new PointF(curve.X1, 1f / 3f), size);
        var pCp2 = VerticalBeziersParameter.ToPixel(new PointF(curve.X2, 2f / 3f), size);
        var pEnd = VerticalBeziersParameter.ToPixel(new PointF(curve.X3, 1f), size);

        if (VerticalBeziersParameter.Dist(e.Location, pStart) < 8)
        {
          p._hit = VerticalBeziersParameter.HitKind.Start;
          p._hitCurve = c;
          p._dragStartX = curve.X0;
          p._dragStartMouse = e.Location;
          return;
        }
        if (VerticalBeziersParameter.Dist(e.Location, pCp1) < 8)
        {
          p._hit = VerticalBeziersParameter.HitKind.Cp1;
          p._hitCurve = c;
          p._dragStartX = curve.X1;
          p._dragStartMouse = e.Location;
          return;
        }
        if (VerticalBeziersParameter.Dist(e.Location, pCp2) < 8)
        {
          p._hit = VerticalBeziersParameter.HitKind.Cp2;
          p._hitCurve = c;
          p._dragStartX = curve.X2;
          p._dragStartMouse = e.Location;
          return;
        }
        if (VerticalBeziersParameter.Dist(e.Location, pEnd) < 8)
        {
          p._hit = VerticalBeziersParameter.HitKind.End;
          p._hitCurve = c;
          p._dragStartX = curve.X3;
          p._dragStartMouse = e.Location;
          return;
        }
      }
    }

    /// <summary>
    /// Moves only when a hit was recorded on mouse-down. It checks again that editing may continue
    /// and cancels the drag if not.
    /// </summary>
    void OnMouseMove(object sender, MouseEventArgs e)
    {
      var p = _p;
      if (p == null) return;
      if (_canvas == null) return;

      if (p._hit == VerticalBeziersParameter.HitKind.None)
        return;

      if (!ParameterViewRebuildHelpers.TryBeginParameterEdit(
            "VerticalBezierParameterView.OnMouseMove",
            p.Parent))
      {
        p._hit = VerticalBeziersParameter.HitKind.None;
        p._hitCurve = -1;
        _canvas.Cursor = Cursors.Default;
        _canvas.Invalidate();
        return;
      }

      var size = new RectangleF(0, 0, _canvas.Width, _canvas.Height);

      // The offset is measured from the drag start, not from the previous move, so errors do not
      // build up. Example: width 220, 44 pixels to the right and start 0.5 give dx 0.2 and a new
      // value of 0.7.
      float dx = (e.Location.X - p._dragStartMouse.X) / size.Width;
      var curve = p._curves[p._hitCurve];

      switch (p._hit)
      {
        // Start and end points are also clamped between neighbouring curves, while control points
        // only stay within 0 to 1.
        case VerticalBeziersParameter.HitKind.Start:
        {
          float value = VerticalBeziersParameter.Clamp01(p._dragStartX + dx);
          value = p.ClampBetweenNeighborsBottom(p._hitCurve, value);
          curve.X0 = value;
          break;
        }
        case VerticalBeziersParameter.HitKind.Cp1:
          curve.X1 = VerticalBeziersParameter.Clamp01(p._dragStartX + dx);
          break;
        case VerticalBeziersParameter.HitKind.Cp2:
          curve.X2 = VerticalBeziersParameter.Clamp01(p._dragStartX + dx);
          break;
        case VerticalBeziersParameter.HitKind.End:
        {
          float value = VerticalBeziersParameter.Clamp01(p._dragStartX + dx);
          value = p.ClampBetweenNeighborsTop(p._hitCurve, value);
          curve.X3 = value;
          break;
        }
      }

      // Only a repaint is done here. Changed and the rebuild wait for mouse-up so dragging stays
      // responsive.
      _canvas.Invalidate();
    }

    void OnMouseUp(object sender, MouseEventArgs e)
    {
      var p = _p;
      if (p == null) return;

      // A release with no active hit does nothing. The second action clears the drag and resets
      // the cursor.
      RunUiGuarded("VerticalBezierParameterView.OnMouseUp", () =>
      {
        if (p._hit != VerticalBeziersParameter.HitKind.None)
        {
          p._hit = VerticalBeziersParameter.HitKind.None;
          p._hitCurve = -1;
          p.Changed();
          ParameterViewRebuildHelpers.RequestRebuild(
            "VerticalBezierParameterView.RebuildCallback",
            p.Parent,
            _rebuildCallback,
            markFacadePendingRebuild: false);
        }
      },
      () =>
      {
        p._hit = VerticalBeziersParameter.HitKind.None;
        p._hitCurve = -1;
        if (_canvas != null)
        {
          _canvas.Cursor = Cursors.Default;
          _canvas.Invalidate();
        }
      });
    }
  }
}

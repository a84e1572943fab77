/*
 * Holds an even number (2–8) of cubic Bézier curves over a unit square, used as an editable UI
 * parameter. Each curve stores only the X of its four control points; Y is fixed at 0, one third,
 * two thirds and 1. The code draws the curves on an Eto Drawable, samples their X positions at a
 * given height, and saves or loads them as a dictionary. Every value change goes through Changed,
 * which repaints the canvas and asks a parent FacadeOperation to rebuild. Loaded and assigned
 * curves are clamped to [0,1], and their bottom and top anchors are pushed into left-to-right
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;

namespace GarriZo.Parameter_Interfaces
{
    /// <summary>
    /// User-adjustable curves represented by their four X control points.
    /// Y stays fixed, so the user edits X only.
    /// </summary>
    public class VerticalBeziersParameter : IUIParameter
    {
        #region Parameter
        /// <summary>
        /// Control-point X values in order from bottom to top; the matching Y values are 0, Y1, Y2
        /// and 1.
        /// </summary>
        public class CurveDef
        {
            public float X0, X1, X2, X3; // normalized [0..1]
            public CurveDef Clone() => new CurveDef { X0 = X0, X1 = X1, X2 = X2, X3 = X3 };
        }
        public List<CurveDef> _curves;

        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;
        public Type ValueType => typeof(List<CurveDef>);
        public object Parent { get; }

        /// <summary>
        /// Kept to the values ClampCount returns, but SetValue and Deserialize can leave it
        /// different from _curves.Count.
        /// </summary>
        public int CurveCount; // 2,4,6,8

        public Drawable _canvas;                   // shared preview (optional: could be per-type)
        public DropDown _countDrop;                // even counts: 2/4/6/8
        public const int W = 220, H = 220;         // widget size
        public const float HitTol = 8f;            // pixels
        /// <summary>
        /// Because the control Y values are evenly spaced at 0, 1/3, 2/3 and 1, the curve's Y
        /// equals its parameter t exactly, so a Bézier t doubles as normalized height.
        /// </summary>
        public const float Y1 = 1f / 3f;
        public const float Y2 = 2f / 3f;
        /// <summary>
        /// -1 means no curve is currently hit; Draw combines this with _hit to choose which anchor
        /// is drawn in orange.
        /// </summary>
        public int _hitCurve = -1;
        public HitKind _hit = HitKind.None;
        public float _dragStartX;
        public PointF _dragStartMouse;
        #endregion

        public VerticalBeziersParameter(string name, string label, string description, object parent, int initialCount = 4)
        {
            Name = name;
            Label = label;
            Description = description;
            Parent = parent;
            // The requested count is rounded up to an even value, e.g. 5 becomes 6, and the curves
            // start as evenly spaced vertical lines.
            CurveCount = ClampCount(initialCount);
            _curves = CreateVerticalLines(CurveCount);
        }

        public object GetValue() => _curves;

        /// <summary>
        /// Ignores anything that is not a List&lt;CurveDef&gt; with at least two items. The list is
        /// clamped and reordered in place and then kept as the current curves, not copied.
        /// </summary>
        public void SetValue(object value)
        {
            if (value is List<CurveDef> list && list.Count >= 2)
            {
                _curves = SanitizeCurves(list);
                CurveCount = ClampCount(list.Count);
                Changed();
            }
        }

        public Dictionary<string, object> SaveData() => Serialize();
        public void LoadData(Dictionary<string, object> data) => Deserialize(data);

        /// <summary>
        /// Sample X values at a given normalized height t in [0..1].
        /// </summary>
        public double[] SampleAt(double height, bool sort = true)
        {
            float t = Clamp01((float)height);
            var xs = _curves.Select(c => (double)EvalX(c, t)).ToArray();
            if (sort) Array.Sort(xs);
            return xs;
        }

        /// <summary>
        /// Discards any edited shapes and resets to evenly spaced vertical lines.
        /// </summary>
        public void SetCurveCount(int count)
        {
            count = ClampCount(count);
            CurveCount = count;
            _curves = CreateVerticalLines(count);
            Changed();
        }

        public void Changed()
        {
            _canvas?.Invalidate();
            if (Parent is FacadeOperation fo) fo.EmitPendingRebuild();  // << local refresh
        }

        #region drawing
        /// <summary>
        /// Draws 11 grid lines each way at tenths, then for each curve draws its handle lines, a
        /// 32-segment polyline, the handles and the anchors.
        /// </summary>
        public void Draw(Eto.Drawing.Graphics g, Drawable d)
        {
            g.AntiAlias = true;
            var rect = new RectangleF(0, 0, d.Width, d.Height);

            // backdrop grid
            for (int i = 0; i <= 10; i++)
            {
                float tt = i / 10f;
                var px = ToPixel(new PointF(tt, 0), rect).X;
                var py = ToPixel(new PointF(0, tt), rect).Y;
                g.DrawLine(Colors.LightGrey, new PointF(px, rect.Top), new PointF(px, rect.Bottom));
                g.DrawLine(Colors.LightGrey, new PointF(rect.Left, py), new PointF(rect.Right, py));
            }
            g.DrawRectangle(Colors.Gray, rect);

            // curves
            using (var pen = new Pen(Colors.Black, 2))
            using (var handlePen = new Pen(Colors.DarkGray, 1))
            {
                for (int k = 0; k < _curves.Count; k++)
                {
                    var c = _curves[k];

                    var p0 = ToPixel(new PointF(c.X0, 0), rect);
                    var p1 = ToPixel(new PointF(c.X1, Y1), rect);
                    var p2 = ToPixel(new PointF(c.X2, Y2), rect);
                    var p3 = ToPixel(new PointF(c.X3, 1), rect);

                    // helper lines
                    g.DrawLine(handlePen, p0, p1);
                    g.DrawLine(handlePen, p2, p3);

                    // full curve
                    DrawCubicBezier(g, pen, p0, p1, p2, p3, steps: 32);

                    // handles
                    DrawHandle(g, p1);
                    DrawHandle(g, p2);

                    // anchors
                    DrawAnchor(g, p0, hot: (k == _hitCurve && _hit == HitKind.P0));
                    DrawAnchor(g, p3, hot: (k == _hitCurve && _hit == HitKind.P3));
                }
            }
        }

        /// <summary>
        /// Approximates the curve with steps+1 points using the Bernstein weights, which sum to 1.
        /// At t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
        /// </summary>
        public static void DrawCubicBezier(Eto.Drawing.Graphics g, Pen pen, PointF p0, PointF p1, PointF p2, PointF p3, int steps = 32)
        {
            var pts = new PointF[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                float u = 1 - t;
                float uu = u * u, tt = t * t;
                float b0 = uu * u, b1 = 3 * uu * t, b2 = 3 * u * tt, b3 = tt * t;
                float x = b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X;
                float y = b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y;
                pts[i] = new PointF(x, y);
            }
            g.DrawLines(pen, pts);
        }

        static void DrawAnchor(Eto.Drawing.Graphics g, PointF p, bool hot)
            => g.FillEllipse(hot ? Colors.Orange : Colors.DodgerBlue,
                             new RectangleF(p.X - 4, p.Y - 4, 8, 8));

        static void DrawHandle(Eto.Drawing.Graphics g, PointF p)
            => g.FillEllipse(Colors.LightSteelBlue, new RectangleF(p.X - 3, p.Y - 3, 6, 6));

        /// <summary>
        /// Applies the same Bernstein weights as DrawCubicBezier but to X only. E.g. X values 0, 0,
        /// 1, 1 at t = 0.5 give 0.375·1 + 0.125·1 = 0.5.
        /// </summary>
        static float EvalX(CurveDef c, float t)
        {
            float u = 1 - t;
            float b0 = u * u * u;
            float b1 = 3 * u * u * t;
            float b2 = 3 * u * t * t;
            float b3 = t * t * t;
            return b0 * c.X0 + b1 * c.X1 + b2 * c.X2 + b3 * c.X3;
        }
        #endregion

        #region sample function
        /// <summary>
        /// Start, Cp1, Cp2 and End are aliases that share the numeric values of P0, P1, P2 and P3.
        /// </summary>
        public enum HitKind { None, P0, Start = P0, P1, Cp1 = P1, P2, Cp2 = P2, P3, End = P3 }

        /// <summary>
        /// Places lines at half a spacing in from the left, then one spacing apart. E.g. count 4
        /// gives spacing 0.25 and lines at 0.125, 0.375, 0.625 and 0.875; the next value, 1.125,
        /// ends the loop.
        /// </summary>
        static List<CurveDef> CreateVerticalLines(int count)
        {
            var curves = new List<CurveDef>(count);
            float padding = 1 / (float)count;
            float x = (float)(padding * 0.5);
            while (x <= 1)
            {
                curves.Add(new CurveDef { X0 = x, X1 = x, X2 = x, X3 = x });
                x += padding;
            }
            return curves;
        }

        /// <summary>
        /// Mutates and returns the same list. First it clamps every X to [0,1]. Then each curve's
        /// bottom (X0) and top (X3) are raised to at least the previous curve's value plus 0.0001,
        /// capped at 1; X1 and X2 are not ordered. E.g. a previous X0 of 0.5 raises a current 0.3
        /// to 0.5001.
        /// </summary>
        static List<CurveDef> SanitizeCurves(List<CurveDef> cs)
        {
            foreach (var c in cs)
            {
                c.X0 = Clamp01(c.X0);
                c.X1 = Clamp01(c.X1);
                c.X2 = Clamp01(c.X2);
                c.X3 = Clamp01(c.X3);
            }

            for (int i = 1; i < cs.Count; i++)
            {
                cs[i].X0 = Math.Max(cs[i].X0, Math.Min(1f, cs[i - 1].X0 + 0.0001f));
                cs[i].X3 = Math.Max(cs[i].X3, Math.Min(1f, cs[i - 1].X3 + 0.0001f));
            }
            return cs;
        }

        /// <summary>
        /// Limits a bottom anchor to stay 0.0001 inside its neighbours' bottom anchors, with 0 and
        /// 1 as the outer limits. E.g. neighbours at 0.2 and 0.6 turn 0.9 into 0.5999.
        /// </summary>
        public float ClampBetweenNeighborsBottom(int idx, float x)
        {
            float min = idx == 0 ? 0f : _curves[idx - 1].X0 + 0.0001f;
            float max = idx == _curves.Count - 1 ? 1f : _curves[idx + 1].X0 - 0.0001f;
            return Math.Max(min, Math.Min(max, x));
        }
        /// <summary>
        /// Same rule as the bottom clamp, applied to the top anchors (X3).
        /// </summary>
        public float ClampBetweenNeighborsTop(int idx, float x)
        {
            float min = idx == 0 ? 0f : _curves[idx - 1].X3 + 0.0001f;
            float max = idx == _curves.Count - 1 ? 1f : _curves[idx + 1].X3 - 0.0001f;
            return Math.Max(min, Math.Min(max, x));
        }

        /// <summary>
        /// Rounds up to the next of 2, 4, 6 or 8; zero and negative values give 2, and anything
        /// above 6 gives 8.
        /// </summary>
        public static int ClampCount(int c)
        {
            if (c <= 2) return 2;
            if (c <= 4) return 4;
            if (c <= 6) return 6;
            return 8; // even counts only
        }
        /// <summary>
        /// Maps an even count to dropdown index 0–3; any other value gives index 3.
        /// </summary>
        public static int IndexForCount(int c)
        {
            switch (c)
            {
                case 6: return 2;
                case 4: return 1;
                case 2: return 0;
                case 8:
                default: return 3;
            }
        }
        /// <summary>
        /// Inverse of IndexForCount: zero or negative gives 2, and any index above 2 gives 8.
        /// </summary>
        public static int CountForIndex(int i)
        {
            if (i <= 0) return 2;
            switch (i)
            {
                case 1: return 4;
                case 2: return 6;
                case 3:
                default: return 8;
            }
        }
        public static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));
        public static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        #endregion
        /// <summary>
        /// Flips the Y axis so normalized 0 lands at the bottom edge. E.g. in a 220-pixel-high
        /// rect, y = 0.25 maps to Bottom − 55.
        /// </summary>
        public static PointF ToPixel(PointF norm, RectangleF rect)
        {
            float x = rect.Left + norm.X * rect.Width;
            float y = rect.Bottom - norm.Y * rect.Height;
            return new PointF(x, y);
        }

        #region save/load
        /// <summary>
        /// Doubles are rounded, longs are cast, and numeric strings are parsed. A JValue is
        /// unwrapped by running its inner value back through this method under the same key. Any
        /// other type gives the default.
        /// </summary>
        static int ToInt(Dictionary<string, object> d, string k, int def)
        {
            if (!d.TryGetValue(k, out var v) || v is null) return def;
            switch (v)
            {
                case int i: return i;
                case long l: return (int)l;
                case double dbl: return (int)Math.Round(dbl);
                case string s: return int.TryParse(s, out var parsed) ? parsed : def;
                // JSON.NET types
                case Newtonsoft.Json.Linq.JValue jv: return ToInt(new Dictionary<string, object> { [k] = jv.Value }, k, def);
            }
            return def;
        }

        /// <summary>
        /// A missing or null key yields the given default.
        /// </summary>
        static float ToF(Dictionary<string, object> d, string k, float def = 0f)
        {
            if (!d.TryGetValue(k, out var v) || v is null) return def;
            return ToF(v);
        }

        /// <summary>
        /// Unlike the keyed overload, an unrecognized type or an unparsable string gives 0 rather
        /// than a caller-chosen default.
        /// </summary>
        static float ToF(object v)
        {
            if (v is null) return 0f;
            switch (v)
            {
                case float f: return f;
                case double dbl: return (float)dbl;
                case int i: return i;
                case long l: return l;
                case decimal dec: return (float)dec;
                case string s: return float.TryParse(s, out var parsed) ? parsed : 0f;
                // JSON.NET types
                case Newtonsoft.Json.Linq.JValue jv when jv.Value is not null: return ToF(jv.Value);
                default: return 0f;
            }
        }

        /// <summary>
        /// Stores the actual number of curves as "count", so reloading matches the list length.
        /// </summary>
        Dictionary<string, object> Serialize()
        {
            var curveList = new List<object>(_curves.Count);
            foreach (var c in _curves)
            {
                curveList.Add(new Dictionary<string, object>
                {
                    ["x0"] = c.X0,
                    ["x1"] = c.X1,
                    ["x2"] = c.X2,
                    ["x3"] = c.X3
                });
            }

            return new Dictionary<string, object>
            {
                ["count"] = _curves.Count,
                ["curves"] = curveList
            };
        }

        /// <summary>
        /// Accepts "curves" as a JArray, as a sequence of dictionaries or JObjects, or as a JSON
        /// string. If the number of curves read differs from the stored count, it falls back to
        /// vertical lines. E.g. count 5 with five curves clamps CurveCount to 6, fails the match
        /// against 5, and yields six vertical lines.
        /// </summary>
        void Deserialize(Dictionary<string, object> data)
        {
            try
            {
                if (data == null) return;

                int desiredCount = ToInt(data, "count", 4);
                CurveCount = ClampCount(desiredCount);

                // Pull raw "curves" value (may be JArray, or it may already be List<object>)
                object raw = data.TryGetValue("curves", out var curvesObj) ? curvesObj : null;

                var loaded = new List<CurveDef>();

                if (raw is Newtonsoft.Json.Linq.JArray array)
                {
                    foreach (var jo in array.OfType<Newtonsoft.Json.Linq.JObject>())
                        loaded.Add(ReadCurve(jo));
                }
                else if (raw is System.Collections.Generic.IEnumerable<object> objList)
                {
                    foreach (var item in objList)
                    {
                        if (item is Dictionary<string, object> d) loaded.Add(ReadCurve(d));
                        else if (item is Newtonsoft.Json.Linq.JObject jo) loaded.Add(ReadCurve(jo));
                    }
                }
                else if (raw is string jsonText && !string.IsNullOrWhiteSpace(jsonText))
                {
                    // Fallback: JSON string
                    var arr = Newtonsoft.Json.Linq.JArray.Parse(jsonText);
                    foreach (var jo in arr.OfType<Newtonsoft.Json.Linq.JObject>())
                        loaded.Add(ReadCurve(jo));
                }

                // fallback / clamp count
                if (loaded.Count != desiredCount)
                    _curves = CreateVerticalLines(CurveCount);
                else
                    _curves = SanitizeCurves(loaded);

                Changed();
            }
            catch (Exception ex)
            {
                // CurveCount is assigned before parsing, so an exception leaves the new count with
                // the old curves, and Changed is not called.
                ReleaseConsole.WriteLine($"VerticalBeziersParameter Load error: {ex.Message}");
            }
        }

        /// <summary>
        /// A missing key gives a null token, which ToF turns into 0. Ordering between curves is
        /// applied afterwards by SanitizeCurves.
        /// </summary>
        static CurveDef ReadCurve(Newtonsoft.Json.Linq.JObject jo)
        {
            float x0 = ToF(jo["x0"]);
            float x1 = ToF(jo["x1"]);
            float x2 = ToF(jo["x2"]);
            float x3 = ToF(jo["x3"]);

            return new CurveDef
            {
                X0 = Clamp01(x0),
                X1 = Clamp01(x1),
                X2 = Clamp01(x2),
                X3 = Clamp01(x3)
            };
        }

        static CurveDef ReadCurve(Dictionary<string, object> d)
        {
            float x0 = ToF(d, "x0", 0f);
            float x1 = ToF(d, "x1", 0f);
            float x2 = ToF(d, "x2", 0f);
            float x3 = ToF(d, "x3", 0f);
            return new CurveDef
            {
                X0 = Clamp01(x0),
                X1 = Clamp01(x1),
                X2 = Clamp01(x2),
                X3 = Clamp01(x3)
            };
        }
        #endregion
    }
}

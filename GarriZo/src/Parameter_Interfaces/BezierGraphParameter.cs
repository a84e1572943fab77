using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Eto.Forms;
using Eto.Drawing;  // ← use Eto.Drawing.PointF, RectangleF, Colors, Graphics, Pen, SolidBrush

namespace GarriZo.Parameter_Interfaces
{
    /// <summary>
    /// Maps domain t ∈ [0,1] to p(t) ∈ [0,1] via a piecewise cubic Bézier,
    /// where each segment is in "anchor + relative handles" form:
    /// p(t) = CubicBezierY(t, P0, P0+OutHandle, Pn+InHandle, Pn)
    /// Node stores relative handles: In = Pin - Panchor, Out = Pout - Panchor.
    /// The curve can be S-shaped because In can point "up/left" and Out "down/right" (or vice versa).
    /// </summary>
    public class BezierGraphParameter : IUIParameter
    {
        // ---------- Model ----------
        public class Node
        {
            public PointF P;     // anchor in [0,1]^2
            public PointF In;    // incoming RELATIVE handle (Pin - Panchor)
            public PointF Out;   // outgoing RELATIVE handle (Pout - Panchor)

            public Node Clone() => new Node { P = P, In = In, Out = Out };
        }

        public List<Node> _nodes;    // sorted left→right, X in [0,1]
        public Drawable _canvas;

        public int _selectedNode = -1;
        // Bigger canvas for easier interaction
        public const int W = 180;
        public const int H = 180;
        public const float HitTol = 8f; // pixels

        // drag/hit state
        public enum HitKind { None, Anchor, InHandle, OutHandle, Curve }
        public HitKind _hit = HitKind.None;
        public PointF _dragStartNorm;
        public PointF _dragStartAnchor;
        public PointF _dragStartHandle;

        // ---------- IUIParameter ----------
        public string Name { get; }
        public string Label { get; }
        public string Description { get; }
        public bool HasRange => false;
        public Type ValueType => typeof(List<Node>);
        public object Parent { get; }

        public BezierGraphParameter(string name, string label, string description, object parent)
        {
            Name = name; Label = label; Description = description; Parent = parent;

            // Default ramp from (0,0) to (1,1) with horizontal handles
            _nodes = Sanitize(new List<Node> {
            new Node { P = new PointF(0f, 0f), In = PointF.Empty, Out = new PointF(0.25f, 0f) },
            new Node { P = new PointF(1f, 1f), In = new PointF(-0.25f, 0f), Out = PointF.Empty }
            });
        }

        public object GetValue() => _nodes;

        public void SetValue(object value)
        {
            if (value is List<Node> lst && lst.Count >= 2) { _nodes = Sanitize(lst); Changed(); }
        }

        public Dictionary<string, object> SaveData() => Serialize();
        public void LoadData(Dictionary<string, object> data) => Deserialize(data);

        // ---------- Math ----------
        /// <summary>Evaluate y=p(x). Root step only needs the Y component.</summary>
        public double Evaluate(double x)
        {
            if (_nodes == null || _nodes.Count < 2) return x;
            x = Math.Max(0, Math.Min(1, x));

            // find segment [i,i+1] such that P_i.X <= x <= P_{i+1}.X
            for (int i = 0; i < _nodes.Count - 1; i++)
            {
                var A = _nodes[i];
                var B = _nodes[i + 1];

                // Because anchors are sorted by X, a point left of node i is also left of every
                // later node, so returning the first anchor's Y here is the clamp for the whole
                // curve.
                if (x < A.P.X) return _nodes[0].P.Y; // clamp below first anchor
                // On the last segment the test also passes for x beyond its end. Then t is held
                // at 1, so the result clamps to the last anchor's Y. This only happens when the
                // last anchor sits below x = 1.
                if (x <= B.P.X || i == _nodes.Count - 2) // last segment clamps up
                {
                    // local t in [0,1] solved from x (x is 1D)
                    double x0 = A.P.X, x1 = B.P.X;
                    // Two anchors at the same X leave no X range to solve t over. Sanitize keeps X
                    // strictly increasing, so this guards lists set directly on _nodes.
                    if (Math.Abs(x1 - x0) < 1e-8) return A.P.Y;

                    // Build *absolute* controls:
                    // P0 = A.P; C1 = A.P + A.Out (relative handle)
                    // C2 = B.P + B.In  (because In is relative, absolute = B.P + B.In)
                    // P3 = B.P
                    var p0 = A.P;
                    var p1 = A.P + A.Out;
                    var p2 = B.P + B.In;
                    var p3 = B.P;

                    // t is the Bézier parameter at which the drawn segment reaches x, found by
                    // bisection: the segment's X runs from x0 at t = 0 to x1 at t = 1, so the
                    // result follows the curve as drawn, handles' X bend included.
                    double lo = 0.0, hi = 1.0;
                    for (int k = 0; k < 40; k++)
                    {
                        double m = 0.5 * (lo + hi), u = 1.0 - m;
                        double bx = u * u * u * p0.X + 3 * u * u * m * p1.X + 3 * u * m * m * p2.X + m * m * m * p3.X;
                        if (bx < x) lo = m; else hi = m;
                    }
                    double t = 0.5 * (lo + hi);

                    return CubicBezierY((float)t, p0, p1, p2, p3);
                }
            }
            // Reached only if the loop finds no segment. The last-segment branch above always
            // returns once the list has two or more nodes.
            return _nodes[_nodes.Count - 1].P.Y; // clamp above last anchor
        }

        public void ResetToLinear()
        {
            _nodes = Sanitize(new List<Node> {
            new Node { P = new PointF(0f, 0f), In = PointF.Empty, Out = new PointF(0.333f, 0.333f) },
            new Node { P = new PointF(1f, 1f), In = new PointF(-0.333f, -0.333f), Out = PointF.Empty }
        });
            Changed();
        }

        public void Changed()
        {
            _canvas?.Invalidate();
            // Only a FacadeOperation parent gets a rebuild request. Any other parent only sees the
            // canvas repaint.
            if (Parent is Facade.Operation_Interfaces.FacadeOperation op) op.EmitPendingRebuild();
        }
        // --- Cubic Bézier evaluation + segment sampling ---
        private static void DrawCubicBezier(Graphics g, Pen pen,
            PointF p0, PointF p1, PointF p2, PointF p3, int steps = 32)
        {
            // Evaluate cubic Bézier and polyline it.
            // B(t) = (1-t)^3 P0 + 3(1-t)^2 t P1 + 3(1-t) t^2 P2 + t^3 P3
            var pts = new PointF[steps + 1];
            for (int s = 0; s <= steps; s++)
            {
                float t = s / (float)steps;
                float it = 1f - t;

                float b0 = it * it * it;
                float b1 = 3f * it * it * t;
                float b2 = 3f * it * t * t;
                float b3 = t * t * t;

                float x = b0 * p0.X + b1 * p1.X + b2 * p2.X + b3 * p3.X;
                float y = b0 * p0.Y + b1 * p1.Y + b2 * p2.Y + b3 * p3.Y;

                pts[s] = new PointF(x, y);
            }
            g.DrawLines(pen, pts);
        }

        // ---------- UI (Eto) ----------
        public void Draw(Graphics g, Drawable d)
        {
            g.AntiAlias = true;
            var rect = new RectangleF(0, 0, d.Width, d.Height);

            // grid
            for (int i = 0; i <= 10; i++)
            {
                float cx = (i / 10f);
                var p1 = ToPixel(new PointF(cx, 0), rect);
                var p2 = ToPixel(new PointF(0, cx), rect);
                g.DrawLine(Colors.LightGrey, new PointF(p1.X, rect.Top), new PointF(p1.X, rect.Bottom));
                g.DrawLine(Colors.LightGrey, new PointF(rect.Left, p2.Y), new PointF(rect.Right, p2.Y));
            }
            g.DrawRectangle(Colors.Gray, rect);


            // curve
            // Draw each segment using the same absolute-handle convention as Evaluate()
            using (var pen = new Pen(Colors.Black, 2))
            {
                for (int i = 0; i < _nodes.Count - 1; i++)
                {
                    var A = _nodes[i];
                    var B = _nodes[i + 1];

                    // Normalized segment points
                    var P0n = A.P;
                    var P1n = A.P + A.Out;   // absolute control = anchor + outgoing relative handle
                    var P2n = B.P + B.In;   // absolute control = next anchor + incoming relative handle
                    var P3n = B.P;

                    // Convert to pixels
                    var P0 = ToPixel(P0n, rect);
                    var P1 = ToPixel(P1n, rect);
                    var P2 = ToPixel(P2n, rect);
                    var P3 = ToPixel(P3n, rect);

                    DrawCubicBezier(g, pen, P0, P1, P2, P3, 32);
                }
            }


            // nodes + handles
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                var pA = ToPixel(n.P, rect);
                var pIn = ToPixel(n.P + n.In, rect);
                var pOut = ToPixel(n.P + n.Out, rect);

                // handle lines
                g.DrawLine(Colors.DarkGray, pA, pIn);
                g.DrawLine(Colors.DarkGray, pA, pOut);

                // handle markers
                g.FillEllipse(Colors.LightSteelBlue, new RectangleF(pIn.X - 3, pIn.Y - 3, 6, 6));
                g.FillEllipse(Colors.LightSteelBlue, new RectangleF(pOut.X - 3, pOut.Y - 3, 6, 6));

                // node marker
                g.FillEllipse(i == _selectedNode ? Colors.Orange : Colors.DodgerBlue,
                              new RectangleF(pA.X - 4, pA.Y - 4, 8, 8));
            }

        }

        public void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            _canvas?.Focus();
            // Uses _canvas without a null check even though the line above allows null. The
            // handler assumes the canvas is already attached.
            var rect = new RectangleF(0, 0, _canvas.Width, _canvas.Height);
            var norm = ToNorm(e.Location, rect);

            // hit test any anchor first
            int hitIndex = HitAnchor(e.Location, rect, out HitKind which);
            if (hitIndex >= 0)
            {
                _selectedNode = hitIndex;
                _hit = which;
                _dragStartNorm = norm;
                _dragStartAnchor = _nodes[hitIndex].P;
                // The drag is stored as the start value plus the pointer's total offset, so
                // rounding errors do not build up across MouseMove events.
                _dragStartHandle = which == HitKind.OutHandle ? _nodes[hitIndex].Out :
                                   which == HitKind.InHandle ? _nodes[hitIndex].In : PointF.Empty;
                return;
            }

            // Shift-click: insert new node at x = clicked position.
            // Do NOT modify the surrounding nodes at all.
            if ((e.Modifiers & Keys.Shift) == Keys.Shift)
            {
                double xn = Clamp01(norm.X);
                // The new node takes the curve's current Y at the click X, so inserting it leaves
                // the spot it lands on in place. Its zero handles still change the shape of both
                // new segments.
                double yCurve = Evaluate(xn); // sample curve AFTER click (no node changes)

                var newNode = new Node
                {
                    P = new PointF((float)xn, (float)yCurve),
                    In = PointF.Empty,
                    Out = PointF.Empty
                };

                _nodes.Add(newNode);
                // Sanitize returns a new sorted list, so the node's index has to be found again by
                // reference.
                _nodes = Sanitize(_nodes);   // will sort by X and keep validity
                _selectedNode = _nodes.IndexOf(newNode);
                _dragStartNorm = norm;
                _dragStartAnchor = newNode.P;

                // Setting Anchor means the same press goes straight into dragging the new node.
                _hit = HitKind.Anchor;
                Changed();
                return;
            }
            else
            {
                _hit = HitKind.None;
                _selectedNode = -1;
                _canvas.Invalidate();
            }
        }

        public void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            var rect = new RectangleF(0, 0, _canvas.Width, _canvas.Height);
            if (_hit == HitKind.None)
            {
                // cursor hint
                var idx = HitAnchor(e.Location, rect, out HitKind _);
                _canvas.Cursor = idx >= 0 ? Cursors.Move : Cursors.Default;
                return;
            }

            var norm = ToNorm(e.Location, rect);
            // Reached only while _hit is not None. Every path that sets _hit also sets a valid
            // _selectedNode.
            var node = _nodes[_selectedNode];

            if (_hit == HitKind.Anchor)
            {
                // move anchor, but keep X within neighbors (to preserve monotonic x)
                var newP = new PointF(
                    _dragStartAnchor.X + (norm.X - _dragStartNorm.X),
                    _dragStartAnchor.Y + (norm.Y - _dragStartNorm.Y)
                );
                newP = Clamp01(newP);

                // Keeping a 1e-4 gap from each neighbour preserves strictly increasing X, which
                // Evaluate's segment search and its t mapping rely on. The end nodes are bounded
                // at 0 and 1 but are not pinned while dragged, and Sanitize pins them again only
                // on a later call.
                float minX = (_selectedNode == 0) ? 0f : _nodes[_selectedNode - 1].P.X + 1e-4f;
                float maxX = (_selectedNode == _nodes.Count - 1) ? 1f : _nodes[_selectedNode + 1].P.X - 1e-4f;

                node.P = new PointF(Math.Min(maxX, Math.Max(minX, newP.X)), newP.Y);
            }
            else if (_hit == HitKind.InHandle)
            {
                // Incoming handle is independent from previous Out handle.
                // Do NOT mirror(–In_prev) onto Out_prev.
                var h = new PointF(
                    _dragStartHandle.X + (norm.X - _dragStartNorm.X),
                    _dragStartHandle.Y + (norm.Y - _dragStartNorm.Y)
                );
                // Only the handle's tip is kept inside the unit square. The anchor does not move,
                // and the handle's X direction is not limited.
                node.In = ClampHandle(node.P, h);
            }
            else if (_hit == HitKind.OutHandle)
            {
                // Outgoing handle independent from next In handle.
                // Do NOT copy node.Out → nodes[selected - 1].In.
                var h = new PointF(
                    _dragStartHandle.X + (norm.X - _dragStartNorm.X),
                    _dragStartHandle.Y + (norm.Y - _dragStartNorm.Y)
                );
                node.Out = ClampHandle(node.P, h);
            }

            // No automatic mirroring/copying of neighbors whatsoever.
            Changed();
        }

        public void Canvas_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Delete || e.Key == Keys.Backspace)
            {
                // The first and last nodes cannot be deleted, so at least two nodes always remain.
                if (_selectedNode > 0 && _selectedNode < _nodes.Count - 1)
                {
                    _nodes.RemoveAt(_selectedNode);
                    // Removal of an interior node leaves the index on the node that followed it.
                    // It is never past the end.
                    if (_selectedNode > _nodes.Count - 1) _selectedNode = _nodes.Count - 1;
                    _nodes = Sanitize(_nodes);
                    Changed();
                }
            }
        }

        // ---------- Interaction helpers ----------

        private int HitAnchor(PointF mousePx, RectangleF rect, out HitKind which)
        {
            which = HitKind.None;
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                var pA = ToPixel(n.P, rect);
                var pIn = ToPixel(n.P + n.In, rect);
                var pOut = ToPixel(n.P + n.Out, rect);

                // HitTol is measured in pixels and not in normalised units, so the grab radius
                // stays the same whatever the canvas size.
                if (Dist(mousePx, pA) < HitTol)
                {
                    // With Shift held, a handle whose tip sits on the anchor is grabbed instead.
                    if ((Keyboard.Modifiers & Keys.Shift) == Keys.Shift)
                    {
                        if (i < _nodes.Count - 1 && Dist(pOut, pA) < HitTol) { which = HitKind.OutHandle; return i; }
                        if (i > 0 && Dist(pIn, pA) < HitTol) { which = HitKind.InHandle; return i; }
                    }
                    which = HitKind.Anchor; return i;
                }
                if (Dist(mousePx, pIn) < HitTol) { which = HitKind.InHandle; return i; }
                if (Dist(mousePx, pOut) < HitTol) { which = HitKind.OutHandle; return i; }
            }
            return -1;
        }

        private static float Clamp01(float v) => Math.Max(0, Math.Min(1, v));
        private static PointF Clamp01(PointF p) => new PointF(Clamp01(p.X), Clamp01(p.Y));
        private static PointF ClampHandle(PointF anchor, PointF handle)
        {
            // keep anchor + handle inside [0,1]
            float nx = anchor.X + handle.X, ny = anchor.Y + handle.Y;
            // Each axis is trimmed separately. Anchor (0.9, 0.5) with handle (0.3, 0.1) gives
            // handle (0.1, 0.1).
            if (nx < 0) handle.X = -anchor.X;
            if (nx > 1) handle.X = 1 - anchor.X;
            if (ny < 0) handle.Y = -anchor.Y;
            if (ny > 1) handle.Y = 1 - anchor.Y;
            return handle;
        }
        private static float Dist(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y; return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        private static PointF Add(PointF a, PointF b) => new PointF(a.X + b.X, a.Y + b.Y);

        // mapping helpers (map x ∈ [0,1], y ∈ [0,1] to px with origin at bottom-left)
        private static PointF ToPixel(PointF norm, RectangleF rect)
        {
            float x = rect.Left + norm.X * rect.Width;
            // Y is flipped so that 0 is at the bottom and 1 at the top, as on a graph.
            float y = rect.Bottom - norm.Y * rect.Height;
            return new PointF(x, y);
        }
        private static PointF ToNorm(PointF px, RectangleF rect)
        {
            float x = (px.X - rect.Left) / rect.Width;
            float y = (rect.Bottom - px.Y) / rect.Height;
            // Clamping means a drag outside the canvas is held at the nearest edge.
            return new PointF(Clamp01(x), Clamp01(y));
        }

        private static float CubicBezierY(float t, PointF p0, PointF p1, PointF p2, PointF p3)
        {
            float u = 1 - t;
            float a = u * u * u;
            float b = 3 * u * u * t;
            float c = 3 * u * t * t;
            float d = t * t * t;
            return a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y;
        }

        // ---------- Normalization of Node lists into this model ----------
        // Accepted forms are normalized:
        //  - Always sorted by X in [0,1]
        //  - Anchors and handles clamped to [0,1]
        //  - First anchor at x=0, last anchor at x=1
        public static List<Node> Sanitize(List<Node> nodes)
        {
            // A list with fewer than two nodes is replaced by a default ramp, and the input is
            // ignored. Its handles are 0.333 long, while the constructor uses 0.25.
            if (nodes == null || nodes.Count < 2)
                return new List<Node> {
            new Node { P = new PointF(0,0), In = PointF.Empty, Out = new PointF(0.333f, 0) },
            new Node { P = new PointF(1,1), In = new PointF(-0.333f, 0), Out = PointF.Empty }
        };

            // clamp & sort by X, keep at least 2 nodes
            for (int i = 0; i < nodes.Count; i++)
            {
                // The nodes are changed in place. A caller's list passed to SetValue shares these
                // Node objects with the parameter.
                nodes[i].P = Clamp01(nodes[i].P);
                nodes[i].In = ClampHandle(nodes[i].P, nodes[i].In);
                nodes[i].Out = ClampHandle(nodes[i].P, nodes[i].Out);
            }
            nodes = nodes.OrderBy(n => n.P.X).ToList();

            // ensure strictly increasing X
            for (int i = 1; i < nodes.Count; i++)
                if (nodes[i].P.X <= nodes[i - 1].P.X) nodes[i].P = new PointF(Math.Min(1, nodes[i - 1].P.X + 1e-4f), nodes[i].P.Y);

            // endpoints: pin first anchor to x=0 and last anchor to x=1
            nodes[0].P = new PointF(0, Clamp01(nodes[0].P.Y));
            // Handles are not clamped again after pinning, so a moved end anchor can leave a
            // handle tip outside [0,1] until the next clamp.
            nodes[nodes.Count - 1].P = new PointF(1, Clamp01(nodes[nodes.Count - 1].P.Y));

            return nodes;
        }

        // ---------- Persistence(canonical = ["nodes"] list of maps with px,py,in_abs?,out_abs?) ----------
        private Dictionary<string, object> Serialize()
        {
            var nodesData = new List<object>();
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];

                // The absolute controls are saved next to the relative handles. Deserialize
                // prefers the absolute pair, so either one is enough to reload.
                PointF inAbs = new PointF(n.P.X + n.In.X, n.P.Y + n.In.Y);
                PointF outAbs = new PointF(n.P.X + n.Out.X, n.P.Y + n.Out.Y);

                var seg = new Dictionary<string, object>();
                seg["px"] = n.P.X;
                seg["py"] = n.P.Y;

                // explicit absolute controls
                seg["in_abs_x"] = inAbs.X;
                seg["in_abs_y"] = inAbs.Y;
                seg["out_abs_x"] = outAbs.X;
                seg["out_abs_y"] = outAbs.Y;

                // also store the relative handles.
                seg["ix"] = n.In.X;
                seg["iy"] = n.In.Y;
                seg["ox"] = n.Out.X;
                seg["oy"] = n.Out.Y;

                nodesData.Add(seg);
            }

            return new Dictionary<string, object> { ["nodes"] = nodesData };
        }

        private void Deserialize(Dictionary<string, object> data)
        {
            try
            {
                if (!data.TryGetValue("nodes", out var raw)) return;

                var parsed = new List<Node>();
                // Data loaded from JSON arrives as a JArray of JObjects. Data from SaveData in
                // memory arrives as a List of Dictionaries. Both are handled below.
                if (raw is JArray legacyList)
                {
                    for (int i = 0; i < legacyList.Count; i++)
                    {
                        if (!(legacyList[i] is JObject o)) continue;
                        float px = ToF(o["px"]);
                        float py = ToF(o["py"]);

                        // A pair counts only when both X and Y are present. Otherwise the relative
                        // fields are read, and missing ones default to 0.
                        bool hasInAbs = o["in_abs_x"] != null && o["in_abs_y"] != null;
                        bool hasOutAbs = o["out_abs_x"] != null && o["out_abs_y"] != null;

                        // Prefer explicit absolute handles
                        PointF inRel = hasInAbs
                            ? new PointF(ToF(o["in_abs_x"]) - px, ToF(o["in_abs_y"]) - py)
                            : new PointF(ToF(o["ix"]), ToF(o["iy"]));

                        PointF outRel = hasOutAbs
                            ? new PointF(ToF(o["out_abs_x"]) - px, ToF(o["out_abs_y"]) - py)
                            : new PointF(ToF(o["ox"]), ToF(o["oy"]));

                        var node = new Node { P = new PointF(px, py), In = inRel, Out = outRel };
                        node.In = ClampHandle(node.P, node.In);
                        node.Out = ClampHandle(node.P, node.Out);

                        parsed.Add(node);
                    }
                }
                else if (raw is IEnumerable<object> list)
                {
                    // handle Dictionary entries with "px", "py", and relative or absolute handles
                    foreach (var item in list)
                    {
                        if (!(item is Dictionary<string, object> dict)) continue;

                        float px = ToF(dict, "px");
                        float py = ToF(dict, "py");
                        bool hasInAbs = dict.ContainsKey("in_abs_x") && dict.ContainsKey("in_abs_y");
                        bool hasOutAbs = dict.ContainsKey("out_abs_x") && dict.ContainsKey("out_abs_y");

                        PointF inRel = hasInAbs
                            ? new PointF(ToF(dict, "in_abs_x") - px, ToF(dict, "in_abs_y") - py)
                            : new PointF(ToF(dict, "ix"), ToF(dict, "iy"));
                        PointF outRel = hasOutAbs
                            ? new PointF(ToF(dict, "out_abs_x") - px, ToF(dict, "out_abs_y") - py)
                            : new PointF(ToF(dict, "ox"), ToF(dict, "oy"));

                        var node = new Node { P = new PointF(px, py), In = inRel, Out = outRel };
                        node.In = ClampHandle(node.P, node.In);
                        node.Out = ClampHandle(node.P, node.Out);
                        parsed.Add(node);
                    }
                }
                else if (raw is string json && !string.IsNullOrEmpty(json))
                {
                    // JSON-string fallback: parse into a JArray and reuse the path above
                    var arr = JArray.Parse(json);
                    // Overwrites the caller's dictionary entry, so the recursive call takes the
                    // JArray branch.
                    data["nodes"] = arr;
                    Deserialize(data); // reuse the path above
                    return;
                }

                // With fewer than two valid entries the current curve is kept unchanged and no
                // rebuild is requested.
                if (parsed.Count >= 2) { _nodes = Sanitize(parsed); Changed(); }
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("BezierGraphParameter Load error: " + ex.Message);
            }
        }
        // --- Robust numeric readers (accept double/float/int/long/decimal and JToken) ---

        private static float ToF(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) return 0f;
            return ToF(v);
        }

        private static float ToF(JToken t)
        {
            if (t == null) return 0f;
            // JValue has .Value for primitives
            if (t is JValue jv && jv.Value is not null) return ToF(jv.Value);
            // As a fallback, try parsing ToString()
            if (double.TryParse(t.ToString(), out var d)) return (float)d;
            return 0f;
        }

        private static float ToF(object v)
        {
            if (v == null) return 0f;

            switch (v)
            {
                case double d: return (float)d;
                case float f: return f;
                case int i: return i;      // implicit conversion from int to float
                case long l: return l;     // implicit conversion from long to float
                case decimal m: return (float)m;
            }

            if (v is JValue jv && jv.Value is not null) return ToF(jv.Value);

            if (double.TryParse(v.ToString(), out var d2)) return (float)d2;
            return 0f;
        }
    }
}

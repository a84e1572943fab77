// Stand-in for Rhino's RhinoCommon: RhinoList<T> and Polyline (an ordered list of points).
using System.Collections.Generic;

namespace Rhino.Collections
{
    /// <summary>
    /// Here RhinoList&lt;T&gt; is a List&lt;T&gt;. In RhinoCommon it implements IList&lt;T&gt;
    /// without deriving from List&lt;T&gt;.
    /// </summary>
    public class RhinoList<T> : List<T>
    {
        public RhinoList(IEnumerable<T> collection) : base(collection)
        {
        }
    }
}

namespace Rhino.Geometry
{
    public class Polyline : Rhino.Collections.RhinoList<Point3d>
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection)
        {
        }

        public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

        public bool IsValid
        {
            get
            {
                if (Count < 2)
                {
                    return false;
                }
                for (int i = 0; i < Count; i++)
                {
                    if (!this[i].IsValid || (i > 0 && this[i] == this[i - 1]))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public NurbsCurve ToNurbsCurve()
        {
            return Count >= 2 ? new NurbsCurve(this) : null;
        }
    }
}

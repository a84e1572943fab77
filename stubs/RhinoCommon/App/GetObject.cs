// Stand-in for Rhino's RhinoCommon: object picking, answered from the document's pre-selection.
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Object = 12,
    }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        public string CommandPrompt { get; private set; } = string.Empty;

        public void SetCommandPrompt(string prompt) => CommandPrompt = prompt ?? string.Empty;
    }

    /// <summary>
    /// There is no pointer to pick with: the objects selected in the active document that pass the
    /// filter are the answer, and Cancel is the answer where they don't fit the asked count.
    /// </summary>
    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _objects = new List<ObjRef>();
        private bool _preSelect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;

        public bool SubObjectSelect { get; set; } = true;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public Input.GetResult Get() => GetMultiple(1, 1);

        public Input.GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || !_preSelect)
                return Input.GetResult.Cancel;
            var picked = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => GeometryFilter == ObjectType.None || GeometryFilter == ObjectType.AnyObject || (o.ObjectType & GeometryFilter) != 0)
                .ToList();
            int min = System.Math.Max(1, minimumNumber);
            if (picked.Count < min || (maximumNumber > 0 && picked.Count > maximumNumber))
                return Input.GetResult.Cancel;
            _objects.AddRange(picked.Select(o => new ObjRef(o)));
            return Input.GetResult.Object;
        }

        public ObjRef[] Objects() => _objects.ToArray();
    }
}

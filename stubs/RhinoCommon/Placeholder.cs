// Stand-in for Rhino (RhinoCommon): placeholder namespace.
namespace Rhino { }

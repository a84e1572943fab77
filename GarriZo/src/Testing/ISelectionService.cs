/*
 * Rhino object picking behind an interface; by default it asks for at least one object, with
 * preselection on and subobjects off.
 */
using Rhino.DocObjects;

namespace GarriZo.Testing
{
    public interface ISelectionService
    {
        ObjRef[] GetObjects(
            string prompt,
            ObjectType filter,
            int minCount = 1,
            int maxCount = int.MaxValue,
            bool allowPreselection = true,
            bool allowSubObjects = false);
    }
}

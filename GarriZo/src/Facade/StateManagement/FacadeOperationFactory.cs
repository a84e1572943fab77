using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;

namespace GarriZo.Facade.StateManagement
{
    public static class FacadeOperationFactory
    {
        public static FacadeZoneStyleData FacadeZoneToStyleData(FacadeZone facadeZone)
        {
            // Only the composite operations are saved. Their sub-operations are nested inside
            // them.
            var styleData = new FacadeZoneStyleData
            {
                Title = facadeZone.Name,
                // CompositeOperations is what User can see and interact with
                Operations = facadeZone.CompositeOperations.Select(op => OperationToSaveData(op)).ToList()
            };

            return styleData;
        }

        public static FacadeCompositeOperation OperationFromSaveData(GarriZo.UI.SectionType tag, Dictionary<string, object> parameters, LayerUtils layerUtils)
        {
            var operation = new FacadeCompositeOperation();

            // SubOperations is build with Tag from deserialized data from file
            // To remember which type of operation it is
            operation.FromSaveData(tag, parameters, layerUtils);

            return operation;
        }

        public static FacadeOperation OperationFromSaveData(string type, Dictionary<string, object> parameters, FacadeCompositeOperation composite, LayerUtils layerUtils)
        {
            var operation = FacadeOperationRegistry.CreateOperation(type, composite, layerUtils);
            // Unknown type names give null rather than an exception, so callers must skip null
            // entries.
            if (operation == null)
            {
                ReleaseConsole.WriteLine("Unknown operation type: " + type);
                return null;
            }

            operation.FromSaveData(parameters);
            return operation;
        }

        /// <summary>
        /// The argument is typed as object, so a composite reached through this path is saved
        /// without its Tag. Any other object must be a FacadeOperation.
        /// </summary>
        public static FacadeOperationSaveData OperationToSaveData(object operation)
        {
            var data = new FacadeOperationSaveData
            {
                Type = operation.GetType().Name,
                Parameters = new Dictionary<string, object>()
            };

            // OperationToSaveData also resolve derived type
            if (operation is FacadeCompositeOperation composite)
            {
                // Add subOperation to DataList first
                var subOperations = composite.Operations.Select(OperationToSaveData).ToList<object>();

                // Add to subOperation as extra key parameter to be save into json
                data.Parameters["SubOperations"] = subOperations;
            }
            else
            {
                foreach (var p in (operation as FacadeOperation).GetParameters())
                {
                    data.Parameters[p.Name] = p.SaveData();
                }
            }

            return data;
        }

        /// <summary>
        /// This overload is chosen for statically typed composites and also stores the Tag that
        /// loading needs.
        /// </summary>
        public static FacadeOperationSaveData OperationToSaveData(FacadeCompositeOperation operation)
        {
            var data = new FacadeOperationSaveData
            {
                Type = operation.GetType().Name,
                Parameters = new Dictionary<string, object>(),
                Tag = operation.Tag
            };
            // Add subOperation to DataList first
            var subOperations = operation.Operations.Select(OperationToSaveData).ToList<object>();

            // Add to subOperation as extra key parameter to be save into json
            data.Parameters["SubOperations"] = subOperations;
            return data;
        }
    }
}

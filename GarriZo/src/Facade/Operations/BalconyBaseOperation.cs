/*
 * Abstract base for balcony operations: subclasses fill a list of edge curves, callers get copies
 * of them, and the floor plate block operation is declared as a required dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using GarriZo.Facade.Operation_Interfaces;

namespace GarriZo.Facade.Operations {
    public abstract class BalconyBaseOperation : BaseOperation {
        protected List<Curve> _balconyEdges { get; set; } = new List<Curve>();
        
        /// <summary>
        /// Hands out duplicates, dropping any null, so callers cannot change the stored curves.
        /// </summary>
        public List<Curve> BalconyEdges => _balconyEdges
            .Select(c => c.DuplicateCurve())
            .Where(c => c != null)
            .ToList();

        protected BalconyBaseOperation() : base() { }

        /// <summary>
        /// Being static and marked new, this hides the base method rather than overriding it.
        /// </summary>
        public static new Type[] RequiredDependencies() {
            return new Type[] { typeof(CreateFloorPlateBlockOperation) };
        }
    }
}

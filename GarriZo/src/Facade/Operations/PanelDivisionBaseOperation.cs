/*
 * Holds the shared state of facade operations that divide panels: a plate flag, heights, start
 * planes and window flags, filled in by derived classes. It declares that these operations need
 * the floor plate block operation to run first. It also offers a length check that flags curves
 * too long to be one panel lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    public abstract class PanelDivisionBaseOperation : BaseOperation
    {
        #region Fields

        protected BooleanParameter _ignorePlate { get; set; }
        protected List<double> _heights { get; set; } = new List<double>();

        protected List<Plane> _startPlanes { get; set; } = new List<Plane>();
        protected List<bool> _isWindow { get; set; } = new List<bool>();

        #endregion

        #region Properties

        public List<double> Heights
        {
            // Returns the stored list itself, so changes made by callers alter this operation's
            // heights.
            get { return this._heights; }
        }

        public List<Plane> StartPlanes
        {
            // Builds a new list, so adding or removing items does not touch the stored planes.
            get { return this._startPlanes.Select(o => new Plane(o)).ToList(); }
        }

        public List<bool> IsWindow
        {
            get { return this._isWindow.Select(o => o).ToList(); }
        }

        #endregion

        #region This

        protected PanelDivisionBaseOperation() 
        {
            
        }

        #endregion

        #region BaseOperation

        /// <summary>
        /// Hides the base static method with new, so which list is used depends on the type it is
        /// called through.
        /// </summary>
        public new static Type[] RequiredDependencies()
        {
            return new[]
            {
                typeof(CreateFloorPlateBlockOperation)
            };
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Detects path-like curves that are far too long to represent a single facade panel lane.
        /// </summary>
        protected bool IsClearlyOversizedPanelCurve(
            Curve curve,
            double expectedPanelWidth,
            out double measuredLength,
            double widthMultiplier = 3.0)
        {
            measuredLength = 0.0;

            // Null curves or near-zero widths are never flagged, and the length stays 0.
            if (curve == null || expectedPanelWidth <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            measuredLength = curve.GetLength();
            if (measuredLength <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            // In a millimetre document, a 1200 width gives max(3600, 2200) = 3600, and a 300 width
            // gives max(900, 1300) = 1300.
            double threshold = Math.Max(
                expectedPanelWidth * widthMultiplier,
                expectedPanelWidth + DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1000.0));

            return measuredLength > threshold;
        }

        #endregion
    }
}

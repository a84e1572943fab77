using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Facade.Operation_Interfaces
{
    public abstract class BaseOperation : FacadeOperation
    {
        /// <summary>
        /// Returns an enumerable of unique keys (tuples) for each element this operation generates.
        /// </summary>
        public abstract IEnumerable<object> UniquenessKeys { get; }

        /// <summary>
        /// Checks if a tuple is unique within the current result set using a given tolerance.
        /// </summary>
        /// <param name="testTuple">The tuple to check.</param>
        /// <param name="tolerance">The tolerance for comparison.</param>
        protected abstract int CheckUniqueness(object testTuple, double tolerance);

        /// <summary>
        /// The signature is set by the segment's shape in basePlane, so equal pieces at different
        /// world positions give the same string.
        /// </summary>
        protected static string BuildPanelSegmentShapeSignature(Curve? segment, Plane basePlane, double tolerance)
        {
            if (segment == null || !segment.IsValid) return "shape=null";

            // Canonicalize shape by aligning segment to a common reference plane.
            // This makes corners/long-edge shards with the same local shape match
            // even when their world Z depths differ.
            Curve? localShape = segment.DuplicateCurve();
            if (localShape == null) return "shape=null";
            localShape.Transform(Transform.PlaneToPlane(basePlane, Plane.WorldXY));

            double length = localShape.GetLength();

            // Sample at fixed arc-length fractions (not only the endpoints):
            // this preserves bow/direction information for circular edges, where
            // endpoint-only quantization can be identical while geometry differs.
            double quantum = Math.Max(
                DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1.0),
                Math.Max(tolerance * 5.0, RhinoMath.SqrtEpsilon));
            var tokens = new List<string>(7)
            {
                "shape=v2",
                "len=" + QuantizeShapeValue(length, quantum)
            };

            // Five points, ends plus quarters, together with length give the seven tokens reserved
            // above.
            double[] sampleFractions = { 0.0, 0.25, 0.5, 0.75, 1.0 };
            for (int i = 0; i < sampleFractions.Length; i++)
            {
                double targetLength = length * sampleFractions[i];
                double t;
                // If arc-length lookup fails, the domain start is used for the first sample and
                // the domain end for all others.
                if (!localShape.LengthParameter(targetLength, out t))
                {
                    t = i == 0 ? localShape.Domain.T0 : localShape.Domain.T1;
                }
                Point3d p = localShape.PointAt(t);
                // Z is dropped because the shape is compared in the base plane only.
                tokens.Add(QuantizeShapeValue(p.X, quantum) + "," + QuantizeShapeValue(p.Y, quantum));
            }

            return string.Join(";", tokens);
        }

        /// <summary>
        /// Quantizes a value to a tolerance-based grid for stable hash comparison.
        /// </summary>
        private static string QuantizeShapeValue(double value, double quantum)
        {
            double q = Math.Max(quantum, RhinoMath.SqrtEpsilon);
            // This uses default banker's rounding, unlike QuantizeValue in the plate helpers, so
            // the two keys are not interchangeable.
            return ((Math.Round(value / q) * q + 0.0).ToString("F6", CultureInfo.InvariantCulture));
        }


        protected BaseOperation() : base() { }
    }
}

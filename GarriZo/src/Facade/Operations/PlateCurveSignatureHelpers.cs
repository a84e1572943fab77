/*
 * Builds text signatures for plate outlines: a readable description of a curve, and a key made
 * only from the quantized area of the outline after projection to world XY, so rotating or moving
 * a plate within that plane does not change its key. The area quantum grows with the square of the
 * tolerance. When an environment variable turns on quantized mode, the quantum can be widened
 * further by a millimetre setting converted to document units.
 */
using System;
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Facade.Operations
{
    internal static class PlateCurveSignatureHelpers
    {
        /// <summary>
        /// Gives "null" for a null curve, otherwise type, degree, span and segment counts, length
        /// and the XY extents of the tight bounding box, each to two decimals.
        /// </summary>
        internal static string DescribeCurve(Curve curve)
        {
            if (curve == null) return "null";
            var bbox = curve.GetBoundingBox(true);
            int segCount = curve.DuplicateSegments()?.Length ?? 0;
            return string.Join(",",
                "type=" + curve.GetType().Name,
                $"deg={curve.Degree}",
                $"spans={curve.SpanCount}",
                $"segs={segCount}",
                "len=" + curve.GetLength().ToString("F2", CultureInfo.InvariantCulture),
                "bbox=(" + bbox.Min.X.ToString("F2", CultureInfo.InvariantCulture) + " " +
                             bbox.Min.Y.ToString("F2", CultureInfo.InvariantCulture) + ")->(" +
                             bbox.Max.X.ToString("F2", CultureInfo.InvariantCulture) + " " +
                             bbox.Max.Y.ToString("F2", CultureInfo.InvariantCulture) + ")");
        }

        internal static string BuildRotationInvariantPlateSignature(Curve curve, double preferredArea, double tolerance)
        {
            // An empty string means that no signature could be built.
            if (curve == null || !curve.IsValid) return string.Empty;
            Curve projected = Curve.ProjectToPlane(curve, Plane.WorldXY) ?? curve.DuplicateCurve();
            if (projected == null || !projected.IsValid) return string.Empty;

            // A positive preferredArea is used as given; zero or less makes the code compute the
            // absolute area of the projected curve, and a failed computation gives 0.
            double area = preferredArea;
            if (area <= 0.0)
            {
                AreaMassProperties amp = AreaMassProperties.Compute(projected);
                area = amp == null ? 0.0 : Math.Abs(amp.Area);
            }
            if (double.IsNaN(area) || double.IsInfinity(area)) return string.Empty;

            double q = ResolvePlateAreaQuantum(tolerance);
            return "area=" + QuantizeValue(area, q).ToString("F6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps into (-180, 180]: 190 becomes -170 and -180 becomes 180.
        /// </summary>
        internal static double NormalizeSignedDegrees(double angle)
        {
            while (angle > 180.0) angle -= 360.0;
            while (angle <= -180.0) angle += 360.0;
            return angle;
        }

        internal static double QuantizeValue(double value, double quantum)
        {
            double q = quantum > 0.0 ? quantum : RhinoMath.SqrtEpsilon;
            // Rounds to the nearest multiple, with halves away from zero: 2.5 with quantum 1 gives
            // 3 and -2.5 gives -3. A quantum of zero or less falls back to SqrtEpsilon.
            return Math.Round(value / q, MidpointRounding.AwayFromZero) * q;
        }

        /// <summary>
        /// The base quantum is tolerance squared times 100 with a floor of 1e-3: tolerance 0.01
        /// gives 0.01, and tolerance 0.001 gives 1e-4, which is raised to 1e-3.
        /// </summary>
        private static double ResolvePlateAreaQuantum(double tolerance)
        {
            // Keep plate reuse selective across meter-scale components by using
            // a moderate area quantum (roughly proportional to geometric tolerance).
            double baseQuantum = Math.Max(1e-3, Math.Max(tolerance, RhinoMath.SqrtEpsilon) * Math.Max(tolerance, RhinoMath.SqrtEpsilon) * 100.0);
            if (!IsQuantizedReuseSignatureMode()) return baseQuantum;

            double quantizationMm = 1.0;
            string? envMm = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MM_PLATE");
            if (!string.IsNullOrWhiteSpace(envMm) &&
                double.TryParse(envMm.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) &&
                parsed > 0.0)
            {
                quantizationMm = parsed;
            }

            // In quantized mode the millimetre value defaults to 1 and is replaced by any positive
            // invariant-culture number in the environment variable. It is converted to document
            // units, squared and multiplied by 10. The larger of this and the base quantum is
            // used, so this mode can only widen the quantum.
            double quantizationDocUnits = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(quantizationMm);
            double mmBasedQuantum = Math.Max(quantizationDocUnits * quantizationDocUnits * 10.0, RhinoMath.SqrtEpsilon);
            return Math.Max(baseQuantum, mmBasedQuantum);
        }

        private static bool IsQuantizedReuseSignatureMode()
        {
            // The mode is on only for "quantized", "1" or "true", compared case-insensitively
            // after trimming; an unset variable or any other value keeps the base quantum.
            string mode = Environment.GetEnvironmentVariable("GARRIZO_FACADE_REUSE_SIG_MODE");
            if (string.IsNullOrWhiteSpace(mode)) return false;
            mode = mode.Trim();
            return string.Equals(mode, "quantized", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mode, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mode, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

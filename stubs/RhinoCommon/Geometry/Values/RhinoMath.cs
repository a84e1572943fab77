// Stand-in for Rhino's RhinoCommon: RhinoMath constants and helpers.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        /// <summary>
        /// 1e-12 in this stub. RhinoCommon defines ZeroTolerance as 2^-32, about 2.33e-10.
        /// </summary>
        public const double ZeroTolerance = 1.0e-12;
        public const double SqrtEpsilon = 1.490116119385e-8;
        public const double DefaultAngleTolerance = Math.PI / 180.0;

        public static bool IsValidDouble(double x)
        {
            return x > UnsetValue && x < -UnsetValue && !double.IsNaN(x);
        }

        public static bool EpsilonEquals(double x, double y, double epsilon)
        {
            return Math.Abs(x - y) <= epsilon;
        }

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return UnitSystemScale.Scale(from, to);
        }
    }
}

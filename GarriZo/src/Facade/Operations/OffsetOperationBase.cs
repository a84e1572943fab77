/*
 * Offsets a curve in a plane and keeps the single best joined result, then checks which side of a
 * closed boundary a candidate curve falls on by sampling a few of its points. The sampled counts
 * are gathered in a ContainmentStats object, and LooksInward turns them into a yes/no decision. An
 * abstract operation base holds per-floor division data and the panel Breps that subclasses fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Rhino.Geometry;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Core;

namespace GarriZo.Facade.Operations
{
    internal static class OffsetDirectionSelectionHelpers
    {
        public static Curve JoinFirstValidOffset(Curve source, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // A null source makes the null-conditional call yield null, so the method returns null
            // rather than throwing.
            Curve[] offsets = source?.Offset(plane, distance, tolerance, cornerStyle);
            if (offsets == null || offsets.Length == 0)
                return null;

            Curve[] joined = Curve.JoinCurves(offsets, tolerance);
            if (joined == null || joined.Length == 0)
                return null;

            Curve best = null;
            // Starting both bests at double.MinValue lets the first valid curve always win, as its
            // length is larger.
            double bestArea = double.MinValue;
            double bestLength = double.MinValue;

            // 닫힌 커브는 면적이 큰 것을, 열린 커브는 길이가 긴 것을 선택
            for (int i = 0; i < joined.Length; i++)
            {
                Curve c = joined[i];
                if (c == null || !c.IsValid)
                    continue;

                // Open curves keep area at double.MinValue, so any closed curve with a computed
                // area outranks every open one.
                double area = double.MinValue;
                if (c.IsClosed)
                {
                    try
                    {
                        var amp = AreaMassProperties.Compute(c);
                        if (amp != null)
                            area = Math.Abs(amp.Area);
                    }
                    catch
                    {
                    }
                }

                double len;
                try
                {
                    len = Math.Abs(c.GetLength());
                }
                catch
                {
                    len = double.MinValue;
                }

                // Areas within 1e-9 count as a tie and the longer curve wins; two open curves both
                // have MinValue area, so they are compared by length alone.
                if (area > bestArea || (Math.Abs(area - bestArea) <= 1e-9 && len > bestLength))
                {
                    best = c;
                    bestArea = area;
                    bestLength = len;
                }
            }

            return best;
        }

        public static ContainmentStats GetContainmentStats(Curve candidate, Curve boundary, Plane plane, double tolerance)
        {
            var stats = new ContainmentStats();

            // Bad input yields UnknownCount 1 and zero Inside/Outside, so LooksInward returns
            // false.
            if (candidate == null || boundary == null || !candidate.IsValid || !boundary.IsValid || !boundary.IsClosed)
            {
                stats.UnknownCount = 1;
                return stats;
            }

            // 전수 검사 대신 대표 파라미터만 보는 빠른 판정
            var parameterSamples = new List<double>();
            double t0 = candidate.Domain.T0;
            double t1 = candidate.Domain.T1;
            double len = candidate.GetLength();

            // Up to five samples: both domain ends plus the 25%, 50% and 75% arc-length points
            // when LengthParameter succeeds. On a closed candidate both ends are the same point,
            // so it is counted twice.
            parameterSamples.Add(t0);
            parameterSamples.Add(t1);

            if (candidate.LengthParameter(len * 0.25, out double q1))
                parameterSamples.Add(q1);
            if (candidate.LengthParameter(len * 0.50, out double mid))
                parameterSamples.Add(mid);
            if (candidate.LengthParameter(len * 0.75, out double q3))
                parameterSamples.Add(q3);

            for (int i = 0; i < parameterSamples.Count; i++)
            {
                Point3d pt = candidate.PointAt(parameterSamples[i]);
                PointContainment pc = boundary.Contains(pt, plane, tolerance);

                if (pc == PointContainment.Inside) stats.InsideCount++;
                else if (pc == PointContainment.Outside) stats.OutsideCount++;
                else if (pc == PointContainment.Coincident) stats.CoincidentCount++;
                else stats.UnknownCount++;
            }

            return stats;
        }

        public static bool LooksInward(ContainmentStats stats)
        {
            if (stats == null)
                return false;

            // Coincident and unknown samples are ignored, and a tie is not inward. For example, 2
            // inside, 2 outside and 1 coincident gives false.
            return stats.InsideCount > stats.OutsideCount;
        }

        internal sealed class ContainmentStats
        {
            public int InsideCount;
            public int OutsideCount;
            public int CoincidentCount;
            public int UnknownCount;
        }
    }

    public abstract class OffsetDivisionBaseOperation : BaseOperation
    {
        public int TopFloor = 0;
        public List<Brep> PanelBreps
        {
            // Each get returns fresh duplicates, so callers cannot change the stored Breps. Null
            // entries stay null.
            get { return _panelBreps.Select(o => o?.DuplicateBrep()).ToList(); }
        }
        public static Type[] RequiredDependencies() => new[] { typeof(CreateFloorPlateBlockOperation) };

        // 층/외벽 희망 분할수/파라미터
        public List<List<int>> Floors = new List<List<int>>();
        public List<List<double>> DivisionParameters = new List<List<double>>();
        public List<Curve> DivisionCurves = new List<Curve>();

        // 층별 표준 높이
        public List<double> FloorHeights = new List<double>();
        /// <summary>
        /// Stores the panels returned by PanelBreps. Subclasses write to it directly.
        /// </summary>
        protected List<Brep> _panelBreps = new List<Brep>();
    }
}

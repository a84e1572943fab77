/*
 * Converts lengths between Rhino unit systems by expressing each unit as a count of millimeters
 * and dividing one such factor by another. Every public conversion goes through GetScale, which
 * looks up both units in GetMillimetersPerUnit and returns a single multiplier. The
 * active-document variants read the model unit system of RhinoDoc.ActiveDoc and fall back to
 * millimeters when no document is open. Short display labels come from a separate switch over the
 * same units. No state is kept between calls.
 */
using System;
using Rhino;

namespace GarriZo
{
    public static class DocumentUnitUtils
    {
        private const double MillimetersPerInch = 25.4;
        /// <summary>
        /// Imperial factors are chained from the inch, so a foot is 304.8 mm, a yard 914.4 mm and a
        /// mile 1,609,344 mm.
        /// </summary>
        private const double MillimetersPerFoot = 12.0 * MillimetersPerInch;
        private const double MillimetersPerYard = 3.0 * MillimetersPerFoot;
        private const double MillimetersPerMile = 5280.0 * MillimetersPerFoot;
        private const double MillimetersPerMicroinch = MillimetersPerInch / 1000000.0;
        /// <summary>
        /// A mil is a thousandth of an inch, 0.0254 mm.
        /// </summary>
        private const double MillimetersPerMil = MillimetersPerInch / 1000.0;
        private const double MillimetersPerCentimeter = 10.0;
        private const double MillimetersPerMeter = 1000.0;
        private const double MillimetersPerKilometer = 1000000.0;
        /// <summary>
        /// Printer units also derive from the inch: a point is 1/72 inch, about 0.3528 mm, and a
        /// pica is 1/6 inch, about 4.233 mm.
        /// </summary>
        private const double MillimetersPerPoint = MillimetersPerInch / 72.0;
        private const double MillimetersPerPica = MillimetersPerInch / 6.0;
        private const double MillimetersPerNauticalMile = 1.852 * MillimetersPerMeter * 1000.0;
        private const double MillimetersPerAstronomicalUnit = 149597870700.0 * MillimetersPerMeter;
        /// <summary>
        /// The seconds-per-year figure is 365.25 days of 86,400 seconds.
        /// </summary>
        private const double MillimetersPerLightYear = 299792458.0 * 31557600.0 * MillimetersPerMeter; // 299,792,458 m/s * 31,557,600 s/year
        /// <summary>
        /// A parsec is 648,000/π astronomical units, the distance at which one astronomical unit
        /// subtends one arcsecond.
        /// </summary>
        private const double MillimetersPerParsec = 648000.0 / Math.PI * MillimetersPerAstronomicalUnit;

        public static double ConvertMillimetersToActiveDocumentUnits(double millimeters)
        {
            // With no open document the target unit is millimeters, so GetScale returns 1.0 and
            // the input comes back unchanged.
            return ConvertMillimetersToUnit(millimeters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters);
        }

        public static double ConvertActiveDocumentUnitsToMillimeters(double documentUnits)
        {
            return ConvertUnitToMillimeters(documentUnits, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters);
        }

        public static double ConvertMillimetersToUnit(double millimeters, UnitSystem unitSystem)
        {
            // For example, 254 mm to inches gives a scale of 1/25.4, so the result is 10.
            double scale = GetScale(UnitSystem.Millimeters, unitSystem);
            return millimeters * scale;
        }

        public static double ConvertUnitToMillimeters(double value, UnitSystem unitSystem)
        {
            double scale = GetScale(unitSystem, UnitSystem.Millimeters);
            return value * scale;
        }

        public static double ConvertUnitToUnit(double value, UnitSystem fromUnitSystem, UnitSystem toUnitSystem)
        {
            // For example, 3 feet to inches gives a scale of 304.8 / 25.4 = 12, so the result is
            // 36.
            double scale = GetScale(fromUnitSystem, toUnitSystem);
            return value * scale;
        }

        public static string GetActiveDocumentUnitLabel()
        {
            return GetUnitLabel(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters);
        }

        public static string GetUnitLabel(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                case UnitSystem.Angstroms:
                    return "A";
                case UnitSystem.Nanometers:
                    return "nm";
                case UnitSystem.Microns:
                    return "um";
                case UnitSystem.Millimeters:
                    return "mm";
                case UnitSystem.Centimeters:
                    return "cm";
                case UnitSystem.Decimeters:
                    return "dm";
                case UnitSystem.Meters:
                    return "m";
                case UnitSystem.Dekameters:
                    return "dam";
                case UnitSystem.Hectometers:
                    return "hm";
                case UnitSystem.Kilometers:
                    return "km";
                case UnitSystem.Microinches:
                    return "uin";
                case UnitSystem.Mils:
                    return "mil";
                case UnitSystem.Inches:
                    return "in";
                case UnitSystem.Feet:
                    return "ft";
                case UnitSystem.Yards:
                    return "yd";
                case UnitSystem.Miles:
                    return "mi";
                case UnitSystem.PrinterPoints:
                    return "pt";
                case UnitSystem.PrinterPicas:
                    return "pc";
                case UnitSystem.NauticalMiles:
                    return "nmi";
                case UnitSystem.AstronomicalUnits:
                    return "au";
                case UnitSystem.LightYears:
                    return "ly";
                case UnitSystem.Parsecs:
                    return "pc";
                default:
                    // Units not listed above, such as None or Unset, are shown by their enum name.
                    return unitSystem.ToString();
            }
        }

        private static double GetScale(UnitSystem from, UnitSystem to)
        {
            // Identical units skip the lookup and return an exact 1.0, which avoids any rounding
            // from dividing two equal factors.
            if (from == to)
            {
                return 1.0;
            }

            // If either side is None or Unset there is no real length to convert, so the value is
            // passed through unscaled.
            if (from == UnitSystem.None || from == UnitSystem.Unset)
            {
                return 1.0;
            }

            if (to == UnitSystem.None || to == UnitSystem.Unset)
            {
                return 1.0;
            }

            double fromMillimeters = GetMillimetersPerUnit(from);
            double toMillimeters = GetMillimetersPerUnit(to);
            // The ratio turns one unit into the other. For example, meters to centimeters is 1000
            // / 10 = 100, and centimeters to meters is 10 / 1000 = 0.01.
            return fromMillimeters / toMillimeters;
        }

        private static double GetMillimetersPerUnit(UnitSystem unitSystem)
        {
            switch (unitSystem)
            {
                // The small metric units are written as literal powers of ten; an angstrom is 1e-7
                // mm.
                case UnitSystem.Angstroms: return 1e-7;
                case UnitSystem.Nanometers: return 1e-6;
                case UnitSystem.Microns: return 1e-3;
                case UnitSystem.Millimeters: return 1.0;
                case UnitSystem.Centimeters: return MillimetersPerCentimeter;
                case UnitSystem.Decimeters: return 100.0;
                case UnitSystem.Meters: return MillimetersPerMeter;
                case UnitSystem.Dekameters: return 10000.0;
                case UnitSystem.Hectometers: return 100000.0;
                case UnitSystem.Kilometers: return MillimetersPerKilometer;
                case UnitSystem.Microinches: return MillimetersPerMicroinch;
                case UnitSystem.Mils: return MillimetersPerMil;
                case UnitSystem.Inches: return MillimetersPerInch;
                case UnitSystem.Feet: return MillimetersPerFoot;
                case UnitSystem.Yards: return MillimetersPerYard;
                case UnitSystem.Miles: return MillimetersPerMile;
                case UnitSystem.PrinterPoints: return MillimetersPerPoint;
                case UnitSystem.PrinterPicas: return MillimetersPerPica;
                case UnitSystem.NauticalMiles: return MillimetersPerNauticalMile;
                case UnitSystem.AstronomicalUnits: return MillimetersPerAstronomicalUnit;
                case UnitSystem.LightYears: return MillimetersPerLightYear;
                case UnitSystem.Parsecs: return MillimetersPerParsec;
                // Any unit without a case counts as one millimeter, so a conversion involving it
                // is scaled only by the other unit's factor.
                default: return 1.0;
            }
        }
    }
}

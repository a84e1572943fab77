/*
 * Keeps one process-wide display colour profile (Normal, Unique or Diff) and the state the Diff
 * profile needs: a base zone key, a compare zone key and a set of baseline definition keys.
 * TryResolveOverrideColor reads that state to decide whether a definition in a zone gets an
 * override colour. Unique hashes the definition key into a stable hue, and Diff paints the base
 * zone gray and marks compare-zone definitions magenta unless they are in the baseline set.
 * SetProfile, SetDiffSelection and BeginSolveSession clear the baseline at different points, so
 * the set is normally refilled through SetDiffBaselineKeys after those calls. Every member takes
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GarriZo.Facade
{
    /// <summary>
    /// Workspace-local display profile runtime.
    /// Owns profile state and SolveSession diff baseline capture/cache.
    /// </summary>
    public static class FacadeColorProfileRuntime
    {
        /// <summary>
        /// Guards every mutable field below; private helpers with the NoLock suffix expect the
        /// caller to hold it already.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Baseline definition keys are matched ordinally, so they are case-sensitive, while zone
        /// keys elsewhere are compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> _diffBaselineKeys = new HashSet<string>(StringComparer.Ordinal);
        private static string _diffBaseZoneKey = string.Empty;
        private static string _diffCompareZoneKey = string.Empty;
        private static FacadeColorProfile _currentProfile = FacadeColorProfile.Normal;
        private static readonly Color DiffBaselineGray = Color.FromArgb(160, 160, 160);
        private static readonly Color DiffHighlightMagenta = Color.FromArgb(255, 0, 255);

        public static FacadeColorProfile CurrentProfile
        {
            get
            {
                lock (_lock) { return _currentProfile; }
            }
        }

        public static string DiffBaseZoneKey
        {
            get
            {
                lock (_lock) { return _diffBaseZoneKey; }
            }
        }

        public static string DiffCompareZoneKey
        {
            get
            {
                lock (_lock) { return _diffCompareZoneKey; }
            }
        }

        /// <summary>
        /// Setting the profile it already has returns early, so the current zone selection and
        /// baseline survive; any real change clears all diff state.
        /// </summary>
        public static void SetProfile(FacadeColorProfile profile)
        {
            lock (_lock)
            {
                if (_currentProfile == profile)
                    return;

                _currentProfile = profile;
                ClearDiffStateNoLock();
            }
        }

        /// <summary>
        /// Outside the Diff profile this does nothing. In Diff it empties only the baseline keys
        /// and keeps the zone selection, so a new baseline has to be supplied for the session.
        /// </summary>
        public static void BeginSolveSession()
        {
            lock (_lock)
            {
                if (_currentProfile != FacadeColorProfile.Diff)
                    return;

                _diffBaselineKeys.Clear();
            }
        }

        /// <summary>
        /// Stores selected zones; the baseline is cleared only when the selection changes.
        /// Baseline is captured in SetDiffBaselineKeys.
        /// </summary>
        public static void SetDiffSelection(string baseZoneKey, string compareZoneKey)
        {
            lock (_lock)
            {
                // Blank or null keys normalize to empty, and other keys are trimmed before being
                // stored or compared.
                string normalizedBase = NormalizeZoneKey(baseZoneKey);
                string normalizedCompare = NormalizeZoneKey(compareZoneKey);
                // A compare zone equal to the base zone is dropped, so ("Z1", " z1 ") stores base
                // "Z1" and compare empty.
                if (string.Equals(normalizedBase, normalizedCompare, StringComparison.OrdinalIgnoreCase))
                    normalizedCompare = string.Empty;

                // Computed against the already-normalized values, so changes in case or
                // surrounding whitespace alone do not clear the baseline.
                bool selectionChanged =
                    !string.Equals(_diffBaseZoneKey, normalizedBase, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(_diffCompareZoneKey, normalizedCompare, StringComparison.OrdinalIgnoreCase);

                _diffBaseZoneKey = normalizedBase;
                _diffCompareZoneKey = normalizedCompare;

                if (selectionChanged)
                    _diffBaselineKeys.Clear();
            }
        }

        public static void SetDiffBaselineKeys(string baseZoneKey, IEnumerable<string> definitionKeys)
        {
            lock (_lock)
            {
                string normalizedBase = NormalizeZoneKey(baseZoneKey);
                // Replaces the base zone without touching the compare zone or counting as a
                // selection change.
                if (!string.Equals(_diffBaseZoneKey, normalizedBase, StringComparison.OrdinalIgnoreCase))
                    _diffBaseZoneKey = normalizedBase;

                _diffBaselineKeys.Clear();
                // A null sequence leaves the baseline empty, so every definition in the compare
                // zone then resolves to magenta.
                if (definitionKeys == null)
                    return;

                foreach (string key in definitionKeys)
                    _diffBaselineKeys.Add(NormalizeDefinitionKey(key));
            }
        }

        /// <summary>
        /// Returns false for Normal, and in Diff for zones that are neither base nor compare, so
        /// the caller keeps its own colour.
        /// </summary>
        public static bool TryResolveOverrideColor(string zoneKey, string definitionKey, out Color color)
        {
            lock (_lock)
            {
                color = Color.Empty;
                if (_currentProfile == FacadeColorProfile.Normal)
                    return false;

                string normalizedDefinitionKey = NormalizeDefinitionKey(definitionKey);
                if (_currentProfile == FacadeColorProfile.Unique)
                {
                    // Unique ignores the zone entirely; the same definition key gives the same
                    // colour in every zone.
                    color = BuildDeterministicDebugColor(normalizedDefinitionKey);
                    return true;
                }

                string normalizedZone = NormalizeZoneKey(zoneKey);
                // A blank zone key normalizes to empty, so it matches an unset base or compare
                // zone and gets an override.
                bool isBaseZone = string.Equals(normalizedZone, _diffBaseZoneKey, StringComparison.OrdinalIgnoreCase);
                bool isCompareZone = string.Equals(normalizedZone, _diffCompareZoneKey, StringComparison.OrdinalIgnoreCase);
                if (!isBaseZone && !isCompareZone)
                    return false;

                // Compare is tested before base, so if SetDiffBaselineKeys has made both zones
                // equal, the compare-zone rule wins.
                if (isCompareZone)
                {
                    color = _diffBaselineKeys.Contains(normalizedDefinitionKey)
                        ? DiffBaselineGray
                        : DiffHighlightMagenta;
                    return true;
                }

                color = DiffBaselineGray;
                return true;
            }
        }

        private static void ClearDiffStateNoLock()
        {
            _diffBaseZoneKey = string.Empty;
            _diffCompareZoneKey = string.Empty;
            _diffBaselineKeys.Clear();
        }

        private static string NormalizeZoneKey(string zoneKey)
        {
            if (string.IsNullOrWhiteSpace(zoneKey))
                return string.Empty;
            return zoneKey.Trim();
        }

        private static string NormalizeDefinitionKey(string definitionKey)
        {
            if (string.IsNullOrWhiteSpace(definitionKey))
                return "facade:debug:default";
            return definitionKey.Trim();
        }

        /// <summary>
        /// Folds the key with hash = hash*31 + char from a seed of 17, letting overflow wrap. It
        /// then masks off the sign bit and takes mod 360, giving a whole-degree hue. For key "a"
        /// the hash is 624, the hue is 264/360, and the result is (141, 73, 242).
        /// </summary>
        private static Color BuildDeterministicDebugColor(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                key = "facade:debug:default";

            unchecked
            {
                int hash = 17;
                for (int i = 0; i < key.Length; i++)
                    hash = (hash * 31) + key[i];

                double hue = (hash & int.MaxValue) % 360 / 360.0;
                return HsvToColor(hue, 0.70, 0.95);
            }
        }

        /// <summary>
        /// Inputs are clamped to 0..1; a hue of exactly 1 gives sector 6, which the mod 6 folds
        /// back onto sector 0 (red).
        /// </summary>
        private static Color HsvToColor(double hue, double saturation, double value)
        {
            double h = Math.Max(0.0, Math.Min(1.0, hue));
            double s = Math.Max(0.0, Math.Min(1.0, saturation));
            double v = Math.Max(0.0, Math.Min(1.0, value));

            // Zero saturation means no hue, so all three channels take the value alone.
            if (s <= 1e-9)
            {
                int achromatic = (int)Math.Round(v * 255.0, MidpointRounding.AwayFromZero);
                return Color.FromArgb(achromatic, achromatic, achromatic);
            }

            // Hue times 6 selects one of six 60-degree sectors; fraction is the position inside
            // the sector, and p, q and t are the falling and rising channel levels for that
            // sector.
            double scaledHue = h * 6.0;
            int sector = (int)Math.Floor(scaledHue);
            double fraction = scaledHue - sector;
            double p = v * (1.0 - s);
            double q = v * (1.0 - s * fraction);
            double t = v * (1.0 - s * (1.0 - fraction));

            double rf;
            double gf;
            double bf;
            switch (sector % 6)
            {
                case 0:
                    rf = v;
                    gf = t;
                    bf = p;
                    break;
                case 1:
                    rf = q;
                    gf = v;
                    bf = p;
                    break;
                case 2:
                    rf = p;
                    gf = v;
                    bf = t;
                    break;
                case 3:
                    rf = p;
                    gf = q;
                    bf = v;
                    break;
                case 4:
                    rf = t;
                    gf = p;
                    bf = v;
                    break;
                default:
                    rf = v;
                    gf = p;
                    bf = q;
                    break;
            }

            return Color.FromArgb(
                (int)Math.Round(rf * 255.0, MidpointRounding.AwayFromZero),
                (int)Math.Round(gf * 255.0, MidpointRounding.AwayFromZero),
                (int)Math.Round(bf * 255.0, MidpointRounding.AwayFromZero));
        }
    }
}

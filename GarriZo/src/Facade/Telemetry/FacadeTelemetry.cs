/*
 * Holds two static telemetry helpers that write diagnostics to text files. FacadePipelineTrace
 * keeps an ambient trace id for each async flow; PushTrace sets it and returns a scope whose
 * disposal restores the earlier id. Its profiling path sums duration fields per stage per trace
 * and appends a ranked summary line when certain end stages arrive. FacadeTopologyAnalyzer runs
 * only when an environment variable enables it. It hashes a fingerprint plus sorted attributes,
 * keeps the first snapshot for each operation and scope as a baseline, and writes a diff line
 * naming the changed keys whenever a later hash differs. Both wrap file writes in try/catch, so
 * I/O errors stay inside the logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace GarriZo.Facade.Telemetry
{
    #region from Telemetry/FacadeObservation.cs

    /// <summary>
    /// Traces and profiles facade pipeline stages. Log has an empty body, so calls to it only
    /// evaluate their arguments.
    /// </summary>
    public static class FacadePipelineTrace
    {
        private const string LogFileName = "facade-pipeline-trace.log";
        private const string ProfileLogFileName = "facade-pipeline-profile.log";
        private static readonly object WriteLock = new object();
        /// <summary>
        /// An AsyncLocal value flows into awaited continuations and child tasks. A change made
        /// inside a child flow does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<string> CurrentTraceIdSlot = new AsyncLocal<string>();
        /// <summary>
        /// Keyed ordinally by trace id, so ids that differ only in case get separate aggregates.
        /// Shown code only adds entries to it and never removes them.
        /// </summary>
        private static readonly Dictionary<string, TraceAggregate> AggregatesByTrace = new Dictionary<string, TraceAggregate>(StringComparer.Ordinal);

        public static string CurrentTraceId => CurrentTraceIdSlot.Value;

        public static string CreateTraceId(string prefix)
        {
            // Returns the same literal for every prefix. Every trace that falls back to it
            // therefore shares one id and one aggregate.
            return "release";
        }

        /// <summary>
        /// A null or blank id falls back to CreateTraceId; any other id is trimmed. Example: with
        /// "A" current, PushTrace("  B ") makes "B" current, and disposing the result makes "A"
        /// current again.
        /// </summary>
        public static IDisposable PushTrace(string traceId)
        {
            var previous = CurrentTraceIdSlot.Value;
            CurrentTraceIdSlot.Value = string.IsNullOrWhiteSpace(traceId)
                ? CreateTraceId("facade")
                : traceId.Trim();

            return new TraceScope(previous);
        }

        public static void Log(string stage, params (string Key, object Value)[] fields)
        {
        }

        /// <summary>
        /// Needs a non-blank trace and stage. It creates the aggregate and stage stat lazily, then
        /// adds one to the count and the summed durations to the total on each call.
        /// </summary>
        private static void RecordProfileSample(string traceId, string stage, Dictionary<string, string> fields, string profilePath)
        {
            if (string.IsNullOrWhiteSpace(traceId) || string.IsNullOrWhiteSpace(stage))
                return;

            if (!AggregatesByTrace.TryGetValue(traceId, out var aggregate))
            {
                aggregate = new TraceAggregate();
                AggregatesByTrace[traceId] = aggregate;
            }

            if (!aggregate.StageStats.TryGetValue(stage, out var stat))
            {
                stat = new StageStat();
                aggregate.StageStats[stage] = stat;
            }

            stat.Count++;
            stat.TotalMs += SumDurationFields(fields);

            // Only these two stage names, matched case-insensitively, trigger a file write. Every
            // other stage just accumulates.
            if (!string.Equals(stage, "zone_solve_end", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(stage, "performops_end", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Ranks stages by total milliseconds, breaking ties by count, and keeps at most
                // 15. Each entry looks like "solve:120ms/3".
                var top = aggregate.StageStats
                    .OrderByDescending(kv => kv.Value.TotalMs)
                    .ThenByDescending(kv => kv.Value.Count)
                    .Take(15)
                    .Select(kv => kv.Key + ":" + kv.Value.TotalMs.ToString(CultureInfo.InvariantCulture) + "ms/" + kv.Value.Count.ToString(CultureInfo.InvariantCulture))
                    .ToList();

                // Stamps the line with local time in round-trip format. stageCount is the number
                // of distinct stages seen for this trace, not the number of samples.
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} [GarriZo][Facade][PipelineProfile] trace={1} stage={2} stageCount={3} top={4}",
                    DateTime.Now,
                    Sanitize(traceId),
                    Sanitize(stage),
                    aggregate.StageStats.Count,
                    Sanitize(string.Join(";", top)));

                File.AppendAllText(profilePath, line + Environment.NewLine);
            }
            catch
            {
                // Profiling sink must never break operation flow.
            }
        }

        /// <summary>
        /// Counts only keys ending in "Ms", matched case-insensitively. It tries an integer parse
        /// first, then a double rounded away from zero. Example: {solveMs:"12", waitMs:"2.5",
        /// count:"7"} gives 12 + 3 = 15, and unparsable values add nothing.
        /// </summary>
        private static long SumDurationFields(Dictionary<string, string> fields)
        {
            if (fields == null || fields.Count == 0)
                return 0;

            long total = 0;
            foreach (var kv in fields)
            {
                if (!kv.Key.EndsWith("Ms", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(kv.Key, "ms", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (long.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong))
                {
                    total += asLong;
                    continue;
                }

                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDouble))
                    total += (long)Math.Round(asDouble, MidpointRounding.AwayFromZero);
            }

            return total;
        }

        /// <summary>
        /// Maps null to empty and bool to "1" or "0". Formattable values such as numbers and dates
        /// use the invariant culture, so output does not change with locale.
        /// </summary>
        private static string ToInvariantString(object value)
        {
            if (value == null)
                return string.Empty;

            if (value is bool b)
                return b ? "1" : "0";

            if (value is IFormattable formattable)
                return formattable.ToString(null, CultureInfo.InvariantCulture);

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Keeps a value as one space-free token: it strips CR and LF, turns tabs into spaces, then
        /// turns spaces into underscores. Example: "a b\tc" becomes "a_b_c".
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace("\t", " ")
                .Replace(" ", "_");
        }

        /// <summary>
        /// Prefers the directory of GARRIZO_EXPORT_PROFILE_LOG_PATH, then the directory of
        /// GARRIZO_E2E_REPORT_PATH, and always uses LogFileName inside it. It returns null when
        /// neither gives a directory, or when path parsing throws.
        /// </summary>
        private static string ResolveLogPath()
        {
            try
            {
                var profilePath = Environment.GetEnvironmentVariable("GARRIZO_EXPORT_PROFILE_LOG_PATH");
                if (!string.IsNullOrWhiteSpace(profilePath))
                {
                    var profileDir = Path.GetDirectoryName(profilePath);
                    if (!string.IsNullOrWhiteSpace(profileDir))
                        return Path.Combine(profileDir, LogFileName);
                }

                var path = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                if (string.IsNullOrWhiteSpace(path))
                    return null;

                var dir = Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dir))
                    return null;

                return Path.Combine(dir, LogFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent. A second Dispose returns early instead of
        /// restoring the saved id again.
        /// </summary>
        private sealed class TraceScope : IDisposable
        {
            private readonly string _previous;
            private int _disposed;

            public TraceScope(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;

                // Restores the id captured when the scope was pushed. Nested scopes must therefore
                // be disposed in reverse order, or an outer id is reinstated too early.
                CurrentTraceIdSlot.Value = _previous;
            }
        }

        private sealed class TraceAggregate
        {
            /// <summary>
            /// Stage names compare case-insensitively, so "Solve" and "solve" share one stat.
            /// </summary>
            public Dictionary<string, StageStat> StageStats { get; } = new Dictionary<string, StageStat>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class StageStat
        {
            public long TotalMs { get; set; }
            public int Count { get; set; }
        }
    }

    #endregion

    #region from Telemetry/FacadeTelemetry.cs

    /// <summary>
    /// Compares repeated topology snapshots of the same operation and scope. _lock serialises the
    /// baseline map and the file appends.
    /// </summary>
    internal static class FacadeTopologyAnalyzer
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Holds the first snapshot for each "operation|scope" key. Shown code never replaces it,
        /// so every later call compares against that first one.
        /// </summary>
        private static readonly Dictionary<string, Snapshot> _baselineByScope = new Dictionary<string, Snapshot>(StringComparer.Ordinal);

        internal static void RecordSnapshot(
            string operationName,
            string buildingName,
            int zoneId,
            string scopeKey,
            string fingerprint,
            params (string Key, string Value)[] attributes)
        {
            // Reads the environment variable on every call, so logging can be switched on or off
            // while the process runs.
            if (!IsEnabled())
                return;

            if (string.IsNullOrWhiteSpace(operationName) || string.IsNullOrWhiteSpace(scopeKey) || string.IsNullOrWhiteSpace(fingerprint))
                return;

            // The hash covers the fingerprint plus attributes sorted by key. Example: attributes
            // (b,"2") and (a,"1") with fingerprint "fp" hash the text "fp|a=1|b=2", truncated to
            // 16 hex chars.
            var canonical = BuildCanonicalAttributes(attributes);
            var payload = fingerprint + "|" + CanonicalAttributeString(canonical);
            var hash = ComputeHashHex(payload, 16);
            var current = new Snapshot
            {
                BuildingName = buildingName ?? "unknown",
                ZoneId = zoneId,
                Fingerprint = fingerprint,
                PayloadHash = hash,
                Attributes = canonical
            };

            lock (_lock)
            {
                // Building and zone are not part of the key. Snapshots from different buildings
                // that share an operation and scope compare against one baseline, which is why the
                // diff records the baseline's building and zone.
                var key = operationName.Trim() + "|" + scopeKey.Trim();

                // A snapshot line is written on every recorded call, before any baseline check.
                AppendLine(
                    BuildLine(
                        "topology_snapshot",
                        operationName,
                        buildingName,
                        zoneId,
                        scopeKey,
                        fingerprint,
                        hash,
                        canonical));

                // The first snapshot for a key becomes the baseline and never produces a diff.
                if (!_baselineByScope.TryGetValue(key, out var baseline))
                {
                    _baselineByScope[key] = current;
                    return;
                }

                // Only a hash mismatch writes a diff line. Identical payloads write only the
                // snapshot line.
                if (!string.Equals(baseline.PayloadHash, current.PayloadHash, StringComparison.Ordinal))
                {
                    var diffKeys = GetDiffKeys(baseline.Attributes, current.Attributes);
                    var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["baseline_building"] = baseline.BuildingName ?? "unknown",
                        ["baseline_zone"] = baseline.ZoneId.ToString(CultureInfo.InvariantCulture),
                        ["baseline_hash"] = baseline.PayloadHash ?? string.Empty,
                        ["baseline_fp"] = baseline.Fingerprint ?? string.Empty,
                        ["diff_keys"] = string.Join(",", diffKeys)
                    };

                    AppendLine(
                        BuildLine(
                            "topology_diff",
                            operationName,
                            buildingName,
                            zoneId,
                            scopeKey,
                            fingerprint,
                            hash,
                            canonical,
                            metadata));
                }
            }
        }

        private sealed class Snapshot
        {
            public string BuildingName { get; set; }
            public int ZoneId { get; set; }
            public string Fingerprint { get; set; }
            public string PayloadHash { get; set; }
            public Dictionary<string, string> Attributes { get; set; }
        }

        /// <summary>
        /// Skips blank keys, trims keys and maps null values to empty. When trimmed keys repeat,
        /// the later pair wins.
        /// </summary>
        private static Dictionary<string, string> BuildCanonicalAttributes((string Key, string Value)[] attributes)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (attributes == null)
                return map;

            for (int i = 0; i < attributes.Length; i++)
            {
                var pair = attributes[i];
                if (string.IsNullOrWhiteSpace(pair.Key))
                    continue;

                map[pair.Key.Trim()] = pair.Value ?? string.Empty;
            }

            return map;
        }

        private static string CanonicalAttributeString(Dictionary<string, string> attributes)
        {
            if (attributes == null || attributes.Count == 0)
                return string.Empty;

            var pairs = attributes
                .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                .Select(kvp => kvp.Key + "=" + kvp.Value);
            return string.Join("|", pairs);
        }

        /// <summary>
        /// Checks the union of both key sets, treating a missing key as an empty value. A key
        /// absent on one side and empty on the other is therefore not a difference. Example:
        /// {a=1,b=2} against {a=1,c=3} yields [b, c], sorted ordinally.
        /// </summary>
        private static List<string> GetDiffKeys(Dictionary<string, string> baseline, Dictionary<string, string> current)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            if (baseline != null)
            {
                foreach (var key in baseline.Keys)
                    keys.Add(key);
            }

            if (current != null)
            {
                foreach (var key in current.Keys)
                    keys.Add(key);
            }

            var diffs = new List<string>();
            foreach (var key in keys)
            {
                var b = string.Empty;
                var c = string.Empty;
                if (baseline != null)
                    baseline.TryGetValue(key, out b);
                if (current != null)
                    current.TryGetValue(key, out c);
                b = b ?? string.Empty;
                c = c ?? string.Empty;
                if (!string.Equals(b, c, StringComparison.Ordinal))
                    diffs.Add(key);
            }

            diffs.Sort(StringComparer.Ordinal);
            return diffs;
        }

        /// <summary>
        /// Accepts "1", "true" or "yes" after trimming, case-insensitively; any other value
        /// disables recording.
        /// </summary>
        private static bool IsEnabled()
        {
            var raw = Environment.GetEnvironmentVariable("GARRIZO_FACADE_TOPOLOGY_DEBUG");
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats the value as a directory when it exists as one or has no extension, and then uses
        /// facade-topology.log inside it. Otherwise the value is the file path. It returns null
        /// when unset, and AppendLine then drops the line.
        /// </summary>
        private static string ResolvePath()
        {
            var path = Environment.GetEnvironmentVariable("GARRIZO_FACADE_TOPOLOGY_LOG_PATH");
            if (!string.IsNullOrWhiteSpace(path))
            {
                var trimmed = path.Trim();
                if (Directory.Exists(trimmed) || string.IsNullOrWhiteSpace(Path.GetExtension(trimmed)))
                {
                    return Path.Combine(trimmed, "facade-topology.log");
                }

                return trimmed;
            }

            return null;
        }

        /// <summary>
        /// Builds one line: a UTC round-trip timestamp, fixed fields, then metadata and
        /// "attr_"-prefixed attributes, each group sorted ordinally by key. Only values go through
        /// Sanitize; keys are appended as given.
        /// </summary>
        private static string BuildLine(
            string eventName,
            string operationName,
            string buildingName,
            int zoneId,
            string scopeKey,
            string fingerprint,
            string payloadHash,
            Dictionary<string, string> attributes,
            Dictionary<string, string> metadata = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            sb.Append(" event=").Append(Sanitize(eventName));
            sb.Append(" op=").Append(Sanitize(operationName));
            sb.Append(" building=").Append(Sanitize(buildingName ?? "unknown"));
            sb.Append(" zone=").Append(zoneId.ToString(CultureInfo.InvariantCulture));
            sb.Append(" scope=").Append(Sanitize(scopeKey ?? string.Empty));
            sb.Append(" fp=").Append(Sanitize(fingerprint ?? string.Empty));
            sb.Append(" hash=").Append(Sanitize(payloadHash ?? string.Empty));

            if (metadata != null)
            {
                foreach (var kvp in metadata.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append(" ")
                      .Append(kvp.Key)
                      .Append("=")
                      .Append(Sanitize(kvp.Value ?? string.Empty));
            }

            if (attributes != null)
            {
                foreach (var kvp in attributes.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append(" attr_")
                      .Append(kvp.Key)
                      .Append("=")
                      .Append(Sanitize(kvp.Value ?? string.Empty));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Produces lowercase hex of a SHA-256 digest, which is 64 characters long. It truncates
        /// only when length is positive and shorter, returns empty for empty input, and returns
        /// empty if hashing throws.
        /// </summary>
        private static string ComputeHashHex(string input, int length)
        {
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            try
            {
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hashBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
                    var compact = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
                    if (length > 0 && compact.Length > length)
                        return compact.Substring(0, length);

                    return compact;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolves the target path again on each call, so changing the environment variable
        /// redirects later lines.
        /// </summary>
        private static void AppendLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            try
            {
                var logPath = ResolvePath();
                if (string.IsNullOrWhiteSpace(logPath))
                    return;

                FacadeFileLogSink.AppendLine(logPath, line);
            }
            catch
            {
                // Logging must never break pipeline flow.
            }
        }

        /// <summary>
        /// Works differently from FacadePipelineTrace.Sanitize. A blank value becomes a pair of
        /// double quotes, CR and LF become spaces, and double quotes become single quotes. Any
        /// result containing a space is wrapped in double quotes, so it parses as one field.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "\"\"";

            var escaped = value.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
            return escaped.IndexOf(' ') >= 0 ? "\"" + escaped + "\"" : escaped;
        }
    }

    #endregion
}

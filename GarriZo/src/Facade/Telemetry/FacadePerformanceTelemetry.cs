/*
 * Writes best-effort performance telemetry as single-line key=value events to a log file. The
 * Record methods check IsEnabled, update Interlocked counters and format an event in WriteEvent.
 * EnqueueLine then pushes the event onto a bounded queue that a background thread started lazily
 * by EnsureWriterStarted drains in batches. Lines that cannot be queued are counted and later
 * reported as a telemetry_drop event. Process exit and domain unload trigger ShutdownWriter, which
 * completes the queue and waits briefly for the writer. Every failure is swallowed so logging
 * cannot throw into callers. FacadeFileLogSink keeps per-path append writers that are disposed on
 * exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GarriZo.Facade.Telemetry
{
    /// <summary>
    /// Holds one appending StreamWriter per file path, with the map guarded by _writersLock and
    /// each writer paired with its own Sync object.
    /// </summary>
    internal static class FacadeFileLogSink
    {
        private sealed class WriterState
        {
            public StreamWriter Writer;
            public readonly object Sync = new object();
        }

        private static readonly object _writersLock = new object();
        /// <summary>
        /// Paths are keyed ignoring case, so paths differing only in letter case share one writer.
        /// </summary>
        private static readonly Dictionary<string, WriterState> _writers =
            new Dictionary<string, WriterState>(StringComparer.OrdinalIgnoreCase);

        static FacadeFileLogSink()
        {
            // Both exit events call DisposeAll; clearing the map on the first call makes the
            // second call find nothing to dispose.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => DisposeAll();
            AppDomain.CurrentDomain.DomainUnload += (_, __) => DisposeAll();
        }

        internal static void AppendLine(string path, string line)
        {
        }

        private static WriterState GetOrCreateWriter(string path)
        {
            lock (_writersLock)
            {
                // An entry whose Writer is null is treated as absent and replaced by a fresh
                // writer.
                if (_writers.TryGetValue(path, out WriterState existing)
                    && existing?.Writer != null)
                    return existing;

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // Append mode writes at the end of an existing file, and FileShare.ReadWrite lets
                // other handles read or write the same file while this one is open.
                var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // UTF-8 without a byte-order mark, flushed after every write so lines reach the
                // file without an explicit Flush.
                var writer = new StreamWriter(stream, new UTF8Encoding(false))
                {
                    AutoFlush = true
                };
                var state = new WriterState { Writer = writer };
                _writers[path] = state;
                return state;
            }
        }

        private static void DisposeAll()
        {
            lock (_writersLock)
            {
                foreach (var entry in _writers.Values)
                {
                    // Errors from one writer are ignored so the remaining writers still get
                    // flushed and disposed.
                    try
                    {
                        entry?.Writer?.Flush();
                        entry?.Writer?.Dispose();
                    }
                    catch
                    {
                    }
                }
                _writers.Clear();
            }
        }
    }

    /// <summary>
    /// Best-effort performance telemetry capture.
    /// </summary>
    public static class FacadePerformanceTelemetry
    {
        private static bool? _isEnabledCached;
        /// <summary>
        /// Greedy match of a "&lt;building&gt;_Zone&lt;digits&gt;_" prefix, ignoring case; for
        /// "A_Zone1_B_Zone2_C" the building group is "A_Zone1_B" and the zone is "2".
        /// </summary>
        private static readonly Regex DefinitionZoneRegex = new Regex(
            @"^(.*)_Zone(\d+)_",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Running totals since process start, changed only through Interlocked calls so concurrent
        /// recorders do not lose counts.
        /// </summary>
        private static long _defsCreated;
        private static long _defsReused;
        private static long _crossZoneReuseHits;
        private static long _crossBuildingReuseHits;
        private static long _orphanDefsDetected;
        private static long _orphanDefsCollected;
        private static long _detachDefsCreated;
        private static long _detachDefsReused;
        private static readonly object _writerInitLock = new object();
        /// <summary>
        /// Queue capacity; once 4096 lines are waiting, TryAdd fails at once and the line is
        /// counted as dropped rather than blocking the caller.
        /// </summary>
        private const int MaxQueuedLines = 4096;
        /// <summary>
        /// Upper bound on lines the writer thread joins into one file append.
        /// </summary>
        private const int WriterBatchSize = 128;
        private static BlockingCollection<string> _logQueue;
        private static Thread _writerThread;
        /// <summary>
        /// Volatile so the fast-path check in EnsureWriterStarted sees the queue and thread
        /// published by the thread that set it.
        /// </summary>
        private static volatile bool _writerInitialized;
        private static volatile string _resolvedLogPath;
        /// <summary>
        /// Lines lost since the last drop summary; TryEmitDroppedSummary swaps it to zero when it
        /// reports them.
        /// </summary>
        private static long _droppedEvents;
        /// <summary>
        /// 0 or 1, flipped with Interlocked.Exchange so shutdown runs at most once.
        /// </summary>
        private static int _shutdownStarted;

        private static bool IsEnabled()
        {
            _isEnabledCached = false;
            return false;
        }

        /// <summary>
        /// Succeeds only when the trimmed name matches the pattern and both captured parts are
        /// non-blank; "TowerA_Zone3_Panel" yields building "TowerA" and zone "3".
        /// </summary>
        private static bool TryExtractBuildingZone(string definitionName, out string buildingName, out string zoneId)
        {
            buildingName = null;
            zoneId = null;
            if (string.IsNullOrWhiteSpace(definitionName))
                return false;

            Match match = DefinitionZoneRegex.Match(definitionName.Trim());
            if (!match.Success || match.Groups.Count < 3)
                return false;

            buildingName = match.Groups[1].Value;
            zoneId = match.Groups[2].Value;
            return !string.IsNullOrWhiteSpace(buildingName) && !string.IsNullOrWhiteSpace(zoneId);
        }

        /// <summary>
        /// GARRIZO_FACADE_PERF_LOG_PATH wins. A value that is an existing directory, or has no
        /// extension, is treated as a folder, so "C:\logs" becomes
        /// "C:\logs\facade-performance.log", while "perf.txt" is used as given. Otherwise the log
        /// goes beside the file named by GARRIZO_E2E_REPORT_PATH, and null means there is nowhere
        /// to log.
        /// </summary>
        private static string ResolveLogPath()
        {
            string configuredPath = Environment.GetEnvironmentVariable("GARRIZO_FACADE_PERF_LOG_PATH");
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                string trimmed = configuredPath.Trim();
                if (Directory.Exists(trimmed) || string.IsNullOrWhiteSpace(Path.GetExtension(trimmed)))
                    return Path.Combine(trimmed, "facade-performance.log");
                return trimmed;
            }

            string reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
            if (!string.IsNullOrWhiteSpace(reportPath))
            {
                string reportDirectory = Path.GetDirectoryName(reportPath);
                if (!string.IsNullOrWhiteSpace(reportDirectory))
                    return Path.Combine(reportDirectory, "facade-performance.log");
            }

            return null;
        }

        /// <summary>
        /// Keeps each value as one space-separated token. A blank value becomes a pair of double
        /// quotes, line breaks become spaces and double quotes become single quotes. Only a value
        /// containing a space is wrapped in quotes, so a b"c is written as "a b'c".
        /// </summary>
        private static string SanitizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "\"\"";

            string cleaned = value.Replace("\r", " ").Replace("\n", " ");
            cleaned = cleaned.Replace("\"", "'");
            if (cleaned.IndexOf(' ') >= 0)
                return $"\"{cleaned}\"";
            return cleaned;
        }

        /// <summary>
        /// Writes one startup line straight to the file, bypassing the queue, recording the process
        /// id, the telemetry environment variables, and the assembly path with its last write time.
        /// </summary>
        private static void TryWriteBootstrapStamp()
        {
            try
            {
                if (!IsEnabled())
                    return;

                string path = ResolveLogPath();
                if (string.IsNullOrWhiteSpace(path))
                    return;

                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                Assembly asm = typeof(FacadePerformanceTelemetry).Assembly;
                string asmLocation = string.Empty;
                string asmWriteUtc = string.Empty;
                try
                {
                    // Location can be empty for assemblies loaded from memory; then the write time
                    // stays empty as well.
                    asmLocation = asm.Location ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(asmLocation) && File.Exists(asmLocation))
                        asmWriteUtc = File.GetLastWriteTimeUtc(asmLocation).ToString("O", CultureInfo.InvariantCulture);
                }
                catch
                {
                }

                string line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} event=telemetry_bootstrap pid={1} perf_enabled={2} sig_diag={3} perf_mode={4} perf_log_path={5} assembly={6} assembly_write_utc={7}",
                    DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                    SanitizeValue(Environment.GetEnvironmentVariable("GARRIZO_FACADE_PERF_ENABLED")),
                    SanitizeValue(Environment.GetEnvironmentVariable("GARRIZO_FACADE_SIG_DIAG")),
                    SanitizeValue(Environment.GetEnvironmentVariable("GARRIZO_FACADE_PERF_MODE")),
                    SanitizeValue(Environment.GetEnvironmentVariable("GARRIZO_FACADE_PERF_LOG_PATH")),
                    SanitizeValue(asmLocation),
                    SanitizeValue(asmWriteUtc));
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers the shutdown handlers before the bootstrap stamp, so they are in place
        /// whenever this class is first touched.
        /// </summary>
        static FacadePerformanceTelemetry()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, __) => ShutdownWriter();
            AppDomain.CurrentDomain.DomainUnload += (_, __) => ShutdownWriter();
            TryWriteBootstrapStamp();
        }

        public static void RecordDefinitionCreated(string requestedName)
        {
            if (!IsEnabled())
                return;

            // The total is read after the increment, so with concurrent callers it can already
            // include increments made by other threads.
            Interlocked.Increment(ref _defsCreated);
            WriteEvent(
                "definition_created",
                ("requested_name", requestedName ?? string.Empty),
                ("defs_created_total", Interlocked.Read(ref _defsCreated).ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordDefinitionReused(string requestedName, string existingName)
        {
            if (!IsEnabled())
                return;

            Interlocked.Increment(ref _defsReused);

            bool sameZone = false;
            bool crossZone = false;
            bool crossBuilding = false;
            bool hasRequestedParts = TryExtractBuildingZone(requestedName, out string requestedBuilding, out string requestedZone);
            bool hasExistingParts = TryExtractBuildingZone(existingName, out string existingBuilding, out string existingZone);
            // If either name fails to parse, all three flags stay false. A building mismatch
            // counts only as cross-building, never also as cross-zone, and same_zone means both
            // parts matched.
            if (hasRequestedParts && hasExistingParts)
            {
                crossBuilding = !string.Equals(requestedBuilding, existingBuilding, StringComparison.OrdinalIgnoreCase);
                crossZone = !crossBuilding && !string.Equals(requestedZone, existingZone, StringComparison.OrdinalIgnoreCase);
                sameZone = !crossBuilding && !crossZone;
            }

            if (crossZone)
                Interlocked.Increment(ref _crossZoneReuseHits);
            if (crossBuilding)
                Interlocked.Increment(ref _crossBuildingReuseHits);

            WriteEvent(
                "definition_reused",
                ("requested_name", requestedName ?? string.Empty),
                ("existing_name", existingName ?? string.Empty),
                ("same_zone", sameZone ? "1" : "0"),
                ("cross_zone", crossZone ? "1" : "0"),
                ("cross_building", crossBuilding ? "1" : "0"),
                ("defs_reused_total", Interlocked.Read(ref _defsReused).ToString(CultureInfo.InvariantCulture)),
                ("cross_zone_reuse_hits_total", Interlocked.Read(ref _crossZoneReuseHits).ToString(CultureInfo.InvariantCulture)),
                ("cross_building_reuse_hits_total", Interlocked.Read(ref _crossBuildingReuseHits).ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordDefinitionReuseMiss(
            string requestedName,
            string operationName,
            string reason,
            string signatureHash,
            string signatureKeys,
            string candidateName)
        {
            if (!IsEnabled())
                return;

            WriteEvent(
                "definition_reuse_miss",
                ("requested_name", requestedName ?? string.Empty),
                ("operation", operationName ?? string.Empty),
                ("no_reuse_reason", reason ?? string.Empty),
                ("signature_hash", signatureHash ?? string.Empty),
                ("signature_keys", signatureKeys ?? string.Empty),
                ("candidate_name", candidateName ?? string.Empty));
        }

        public static void RecordDetachDefinitionCreated(string sourceName)
        {
            if (!IsEnabled())
                return;

            Interlocked.Increment(ref _detachDefsCreated);
            WriteEvent(
                "detach_definition_created",
                ("source_name", sourceName ?? string.Empty),
                ("detach_defs_created_total", Interlocked.Read(ref _detachDefsCreated).ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordDetachDefinitionReused(string sourceName)
        {
            if (!IsEnabled())
                return;

            Interlocked.Increment(ref _detachDefsReused);
            WriteEvent(
                "detach_definition_reused",
                ("source_name", sourceName ?? string.Empty),
                ("detach_defs_reused_total", Interlocked.Read(ref _detachDefsReused).ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordOrphanCollection(int detected, int collected, int zoneScopeCount, long elapsedMs)
        {
            if (!IsEnabled())
                return;

            // Only positive amounts are added, so zero or negative inputs leave the running totals
            // unchanged but still appear in the event line.
            if (detected > 0)
                Interlocked.Add(ref _orphanDefsDetected, detected);
            if (collected > 0)
                Interlocked.Add(ref _orphanDefsCollected, collected);

            WriteEvent(
                "orphan_collection",
                ("detected", detected.ToString(CultureInfo.InvariantCulture)),
                ("collected", collected.ToString(CultureInfo.InvariantCulture)),
                ("zone_scope_count", zoneScopeCount.ToString(CultureInfo.InvariantCulture)),
                ("elapsed_ms", elapsedMs.ToString(CultureInfo.InvariantCulture)),
                ("orphan_defs_detected_total", Interlocked.Read(ref _orphanDefsDetected).ToString(CultureInfo.InvariantCulture)),
                ("orphan_defs_collected_total", Interlocked.Read(ref _orphanDefsCollected).ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordActionTiming(string action, int zoneScopeCount, long elapsedMs)
        {
            if (!IsEnabled())
                return;

            WriteEvent(
                "action_timing",
                ("action", action ?? string.Empty),
                ("zone_scope_count", zoneScopeCount.ToString(CultureInfo.InvariantCulture)),
                ("elapsed_ms", elapsedMs.ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordPurgeMetrics(int keyCount, int instancesDeleted, int definitionsDeleted, long elapsedMs)
        {
            if (!IsEnabled())
                return;

            WriteEvent(
                "purge",
                ("key_count", keyCount.ToString(CultureInfo.InvariantCulture)),
                ("instances_deleted", instancesDeleted.ToString(CultureInfo.InvariantCulture)),
                ("definitions_deleted", definitionsDeleted.ToString(CultureInfo.InvariantCulture)),
                ("elapsed_ms", elapsedMs.ToString(CultureInfo.InvariantCulture)));
        }

        public static void RecordCatalogTotalDefinitions(int totalDefinitions, string action)
        {
            if (!IsEnabled())
                return;

            WriteEvent(
                "catalog_total_defs",
                ("action", action ?? string.Empty),
                ("defs_total", Math.Max(0, totalDefinitions).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Best-effort wait for queued telemetry lines to be flushed.
        /// No-op when telemetry is disabled or queue is uninitialized.
        /// </summary>
        public static void Flush(int timeoutMs = 250)
        {
            // Polls every 5 ms until the queue is empty or the timeout passes. An empty queue
            // means every line has been taken by the writer, though the last batch may still be
            // being appended.
            if (!IsEnabled() || !_writerInitialized || _logQueue == null)
                return;

            // A timeout of zero or less becomes 1 ms, so the loop checks the queue at least once.
            if (timeoutMs <= 0)
                timeoutMs = 1;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (_logQueue.Count == 0)
                    break;
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Builds "&lt;UTC ISO time&gt; event=&lt;name&gt; [mode=&lt;mode&gt;] key=value ...".
        /// Fields with blank keys are skipped, keys are only trimmed, and values go through
        /// SanitizeValue.
        /// </summary>
        private static void WriteEvent(string eventName, params (string Key, string Value)[] fields)
        {
            try
            {
                var payload = new StringBuilder();
                payload.Append(DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                payload.Append(" event=").Append(eventName ?? string.Empty);
                // The mode environment variable is read for each event, so changing it mid-process
                // affects later lines.
                var mode = Environment.GetEnvironmentVariable("GARRIZO_FACADE_PERF_MODE");
                if (!string.IsNullOrWhiteSpace(mode))
                    payload.Append(" mode=").Append(mode.Trim());

                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var field = fields[i];
                        if (string.IsNullOrWhiteSpace(field.Key))
                            continue;
                        payload.Append(" ")
                            .Append(field.Key.Trim())
                            .Append("=")
                            .Append(SanitizeValue(field.Value));
                    }
                }

                EnqueueLine(payload.ToString());
            }
            catch
            {
                // Telemetry must never affect BIM/UI behavior.
            }
        }

        private static void EnqueueLine(string line)
        {
            // Writer start comes before the blank-line check, so even a rejected line can trigger
            // queue and thread creation.
            if (!EnsureWriterStarted())
                return;
            if (string.IsNullOrWhiteSpace(line))
                return;

            // Any pending drop count is queued ahead of the new line, so the summary appears near
            // the point where the drops happened.
            TryEmitDroppedSummary();
            try
            {
                // False means the queue is at capacity; InvalidOperationException below means
                // CompleteAdding has already run during shutdown.
                if (!_logQueue.TryAdd(line))
                    Interlocked.Increment(ref _droppedEvents);
            }
            catch (InvalidOperationException)
            {
                Interlocked.Increment(ref _droppedEvents);
            }
        }

        /// <summary>
        /// Double-checked initialization. A missing log path or a directory that cannot be created
        /// returns false without caching the result, so the next event tries again.
        /// </summary>
        private static bool EnsureWriterStarted()
        {
            if (_writerInitialized)
                return true;

            lock (_writerInitLock)
            {
                if (_writerInitialized)
                    return true;

                string path = ResolveLogPath();
                if (string.IsNullOrWhiteSpace(path))
                    return false;

                try
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(directory))
                        Directory.CreateDirectory(directory);
                }
                catch
                {
                    return false;
                }

                _resolvedLogPath = path;
                _logQueue = new BlockingCollection<string>(new ConcurrentQueue<string>(), MaxQueuedLines);
                _writerThread = new Thread(WriterLoop)
                {
                    IsBackground = true,
                    Name = "GarriZo.FacadeTelemetryWriter"
                };
                _writerThread.Start();
                // Set last, after the queue and thread exist, so lock-free readers that see true
                // can use both.
                _writerInitialized = true;
            }

            return _writerInitialized;
        }

        private static void TryEmitDroppedSummary()
        {
            if (_logQueue == null)
                return;

            // Exchange claims the whole count at once; if the summary cannot be queued, the count
            // is added back so it is reported later.
            long dropped = Interlocked.Exchange(ref _droppedEvents, 0);
            if (dropped <= 0)
                return;

            string summaryLine =
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) +
                " event=telemetry_drop dropped_count=" + dropped.ToString(CultureInfo.InvariantCulture);

            try
            {
                if (!_logQueue.TryAdd(summaryLine))
                    Interlocked.Add(ref _droppedEvents, dropped);
            }
            catch (InvalidOperationException)
            {
                Interlocked.Add(ref _droppedEvents, dropped);
            }
        }

        /// <summary>
        /// Take blocks until a line arrives and throws InvalidOperationException once the queue is
        /// completed and empty, which ends the loop.
        /// </summary>
        private static void WriterLoop()
        {
            try
            {
                while (true)
                {
                    string first;
                    try
                    {
                        first = _logQueue.Take();
                    }
                    catch (InvalidOperationException)
                    {
                        break;
                    }

                    var batch = new StringBuilder();
                    batch.Append(first).Append(Environment.NewLine);
                    // After the first line, lines already waiting are taken without blocking, up
                    // to WriterBatchSize in total, so bursts become one file append.
                    for (int i = 1; i < WriterBatchSize; i++)
                    {
                        if (!_logQueue.TryTake(out string next))
                            break;
                        batch.Append(next).Append(Environment.NewLine);
                    }

                    try
                    {
                        // A failed append loses that batch only; the loop continues with the next
                        // lines.
                        File.AppendAllText(_resolvedLogPath, batch.ToString(), Encoding.UTF8);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void ShutdownWriter()
        {
            if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
                return;
            // A writer that was never started has no queue to drain.
            if (!_writerInitialized || _logQueue == null)
                return;

            try
            {
                // The drop summary is queued before CompleteAdding, because the queue accepts no
                // lines after that call.
                TryEmitDroppedSummary();
                _logQueue.CompleteAdding();
            }
            catch
            {
            }

            try
            {
                // Waits at most 500 ms for the background writer to drain the queue; lines not
                // written by then are lost when the process ends.
                if (_writerThread != null && _writerThread.IsAlive)
                    _writerThread.Join(500);
            }
            catch
            {
            }
        }
    }
}

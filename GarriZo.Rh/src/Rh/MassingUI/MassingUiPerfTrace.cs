/*
 * Appends timestamped performance trace lines for the massing UI to a text file, but only when one
 * environment variable enables tracing and another supplies the log path. Write checks the cached
 * flag, formats the line, resolves the path, then appends under a lock so concurrent threads do
 * not interleave writes. Exceptions raised while building or writing a line are swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace GarriZo.Rh.MassingUI
{
    internal static class MassingUiPerfTrace
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Cached only once a non-blank value is found, so an unset variable is read again on each
        /// call.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Null until first checked, then fixed for the process lifetime, so later changes to the
        /// variable are ignored.
        /// </summary>
        private static bool? _enabled;

        internal static void Write(string eventName, string detail = null)
        {
            if (!IsEnabled()) return;
            if (string.IsNullOrWhiteSpace(eventName)) return;

            try
            {
                var line = BuildLine(eventName, detail);
                var path = ResolvePath();
                if (string.IsNullOrWhiteSpace(path)) return;

                lock (Gate)
                {
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // no-op
            }
        }

        private static bool IsEnabled()
        {
            if (_enabled.HasValue) return _enabled.Value;

            var raw = Environment.GetEnvironmentVariable("GARRIZO_MASSING_UI_PERF_ENABLED");
            // Only "1", "true" or "yes" enable tracing, in any letter case, so an unset variable
            // leaves it off.
            var enabled = string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);

            _enabled = enabled;
            return enabled;
        }

        private static string BuildLine(string eventName, string detail)
        {
            var now = DateTimeOffset.Now;
            var tid = Thread.CurrentThread.ManagedThreadId;

            if (string.IsNullOrWhiteSpace(detail))
            {
                // The "O" round-trip format writes an ISO 8601 timestamp including the UTC offset,
                // and invariant culture keeps the output the same on every locale.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:O} [GarriZo][MassingUI][Perf] event={1} tid={2}",
                    now,
                    eventName,
                    tid);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:O} [GarriZo][MassingUI][Perf] event={1} tid={2} {3}",
                now,
                eventName,
                tid,
                detail);
        }

        private static string ResolvePath()
        {
            if (!string.IsNullOrWhiteSpace(_path)) return _path;

            var raw = Environment.GetEnvironmentVariable("GARRIZO_MASSING_UI_PERF_LOG_PATH");
            if (string.IsNullOrWhiteSpace(raw)) return null;

            _path = raw.Trim();
            return _path;
        }
    }
}

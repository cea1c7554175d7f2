/*
 * Accumulates elapsed milliseconds of named repository calls in process-wide static dictionaries
 * and turns them into a report. Callers either call Record directly or wrap work in a TimingScope
 * from Scope, whose Dispose measures and records. Record updates one aggregate per
 * group-and-method key and also appends one entry per call to a per-group list, both under one
 * lock. GetReport copies the aggregates into DTOs under the same lock, GetReportString formats
 * that copy, and Reset empties everything.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

namespace Syridor.Chameleon.Shared.Utils
{
    /// <summary>
    /// Captures per-method timing during repository backup/restore for incident analysis.
    /// Use GetReportString() after an operation to see which repository methods took the longest.
    /// </summary>
    public static class RepositoryTiming
    {
        /// <summary>
        /// Guards both dictionaries; Record, GetReport and Reset hold it for their whole body.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// One aggregate per "group.method" key, or per method name alone when no group is given;
        /// keys compare case-insensitively.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, TimingEntry> _methodTimings
            = new System.Collections.Generic.Dictionary<string, TimingEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>ContentTypeName or Provider.ContentType -> list of (method, ms) for grouped view.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TimingEntry>> _groupTimings
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TimingEntry>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves both as the running aggregate in _methodTimings and as a single-call record in
        /// the group lists.
        /// </summary>
        public class TimingEntry
        {
            public string Method;
            public string Group;
            public long TotalMs;
            public int CallCount;
            public long MinMs;
            public long MaxMs;
            public string LastExtra;
        }

        /// <summary>
        /// Records a repository method call. Call from repository methods (e.g. at start and end, or use a disposable scope).
        /// </summary>
        public static void Record(string method, string group, long elapsedMs, string extra = null)
        {
            if (string.IsNullOrEmpty(method)) return;
            lock (_lock)
            {
                // Record("ExistsAsync", "ContentType", 12) updates key "ContentType.ExistsAsync".
                // Because the lookup ignores case, a later "contenttype"/"existsasync" call adds
                // to the same entry, which keeps the casing of its first call.
                var key = string.IsNullOrEmpty(group) ? method : group + "." + method;
                if (!_methodTimings.TryGetValue(key, out var entry))
                {
                    entry = new TimingEntry { Method = method, Group = group ?? "" };
                    _methodTimings[key] = entry;
                }
                entry.CallCount++;
                entry.TotalMs += elapsedMs;
                // The first call sets the minimum; a 0 ms call is a real minimum.
                if (entry.CallCount == 1 || elapsedMs < entry.MinMs) entry.MinMs = elapsedMs;
                // MaxMs starts at zero, so only positive durations raise it.
                if (elapsedMs > entry.MaxMs) entry.MaxMs = elapsedMs;
                if (!string.IsNullOrEmpty(extra)) entry.LastExtra = extra;

                // Ungrouped calls are listed under "_", a key GetReport leaves out of ByGroup.
                // Every call appends a new entry, so each list grows by one per call until Reset.
                var groupKey = string.IsNullOrEmpty(group) ? "_" : group;
                if (!_groupTimings.TryGetValue(groupKey, out var list))
                {
                    list = new System.Collections.Generic.List<TimingEntry>();
                    _groupTimings[groupKey] = list;
                }
                list.Add(new TimingEntry { Method = method, Group = group ?? "", TotalMs = elapsedMs, CallCount = 1 });
            }
        }

        /// <summary>
        /// Creates a scope that records elapsed time when disposed. Use in repository methods:
        /// using (RepositoryTiming.Scope("ExistsAsync", "ContentType")) { ... }
        /// </summary>
        public static TimingScope Scope(string method, string group = null)
        {
            return new TimingScope(method, group, null);
        }

        public struct TimingScope : IDisposable
        {
            private readonly string _method;
            private readonly string _group;
            private readonly string _extra;
            private readonly Stopwatch _sw;

            public TimingScope(string method, string group = null, string extra = null)
            {
                _method = method;
                _group = group;
                _extra = extra;
                _sw = Stopwatch.StartNew();
            }

            /// <summary>
            /// Each call to Dispose adds one record; the stopwatch is stopped first so the value
            /// read is fixed.
            /// </summary>
            public void Dispose()
            {
                _sw.Stop();
                Record(_method, _group, _sw.ElapsedMilliseconds, _extra);
            }
        }

        /// <summary>DTO for API consumption of timing report.</summary>
        public class MethodTimingDto
        {
            public string Key { get; set; }
            public string Method { get; set; }
            public string Group { get; set; }
            public int CallCount { get; set; }
            public long TotalMs { get; set; }
            public long AvgMs { get; set; }
            public long MinMs { get; set; }
            public long MaxMs { get; set; }
            public string LastExtra { get; set; }
        }

        /// <summary>
        /// Result of GetReport; its collections and DTOs are new objects built under the lock, so
        /// later Record calls do not change them.
        /// </summary>
        public class RepositoryTimingReport
        {
            public System.Collections.Generic.List<MethodTimingDto> ByMethod { get; set; }
            public System.Collections.Generic.Dictionary<string, long> ByGroup { get; set; }
            public long TotalRecordedMs { get; set; }
        }

        public static RepositoryTimingReport GetReport()
        {
            lock (_lock)
            {
                // Averages use integer division, e.g. 10 ms over 3 calls gives AvgMs 3; the list
                // is ordered by total time, largest first.
                var byMethod = _methodTimings.Values
                    .Select(e => new MethodTimingDto
                    {
                        Key = string.IsNullOrEmpty(e.Group) ? e.Method : e.Group + "." + e.Method,
                        Method = e.Method,
                        Group = e.Group ?? "",
                        CallCount = e.CallCount,
                        TotalMs = e.TotalMs,
                        AvgMs = e.CallCount > 0 ? e.TotalMs / e.CallCount : 0,
                        MinMs = e.MinMs,
                        MaxMs = e.MaxMs,
                        LastExtra = e.LastExtra
                    })
                    .OrderByDescending(x => x.TotalMs)
                    .ToList();
                // Sums the per-call entries of each named group. Ungrouped time is left out here
                // but still counted in TotalRecordedMs, so the group totals can add up to less
                // than the overall total.
                var byGroup = _groupTimings
                    .Where(kv => kv.Key != "_")
                    .ToDictionary(kv => kv.Key, kv => kv.Value.Sum(e => e.TotalMs));
                return new RepositoryTimingReport
                {
                    ByMethod = byMethod,
                    ByGroup = byGroup,
                    TotalRecordedMs = _methodTimings.Values.Sum(e => e.TotalMs)
                };
            }
        }

        /// <summary>
        /// Returns a multiline string with per-method and per-group timings (by total time, then by group).
        /// Use after backup/restore to see which repository methods took the longest.
        /// </summary>
        public static string GetReportString()
        {
            var report = GetReport();
            var lines = new System.Collections.Generic.List<string>
            {
                string.Format("=== Repository Timing Report (total {0} ms) ===", report.TotalRecordedMs),
                "",
                "By method (by total ms):"
            };
            // Only the 30 largest totals are printed. Min and max are appended only when MaxMs is
            // above zero, so methods whose calls all took 0 ms show no range.
            foreach (var methodTiming in report.ByMethod.Take(30))
                lines.Add(string.Format("  {0}: {1} ms total, {2} calls, avg {3} ms", methodTiming.Key, methodTiming.TotalMs, methodTiming.CallCount, methodTiming.AvgMs) + (methodTiming.MaxMs > 0 ? string.Format(", min {0}, max {1}", methodTiming.MinMs, methodTiming.MaxMs) : "") + (!string.IsNullOrEmpty(methodTiming.LastExtra) ? " [" + methodTiming.LastExtra + "]" : ""));
            lines.Add("");
            lines.Add("By group:");
            foreach (var groupTotal in report.ByGroup.OrderByDescending(x => x.Value))
                lines.Add(string.Format("  {0}: {1} ms", groupTotal.Key, groupTotal.Value));
            return string.Join(Environment.NewLine, lines);
        }

        public static void Reset()
        {
            lock (_lock)
            {
                // Clears both dictionaries together so the aggregates and the group lists stay
                // consistent with each other.
                _methodTimings.Clear();
                _groupTimings.Clear();
            }
        }
    }
}

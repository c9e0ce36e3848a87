/*
 * Keeps running profiler totals per key in a ConcurrentDictionary. Add creates or extends the
 * entry for a key, and ToString writes one line per key with its sample count and total times in
 * milliseconds.
 */
using System.Collections.Concurrent;
using System.Text;

namespace PostSharp.Settings
{
    public class ProfilerPerformanceDataCollection
    {
        private readonly ConcurrentDictionary<string, ProfilerPerformanceData> performanceDataCollection =
            new ConcurrentDictionary<string, ProfilerPerformanceData>();

        public void Add(string key, ProfilerSample sample)
        {
            // The first sample for a key creates data with count 1; later samples fold into the
            // existing object.
            performanceDataCollection.AddOrUpdate(
                key,
                k => new ProfilerPerformanceData(k, sample),
                (k, p) => p.Add(sample));
        }

        public override string ToString()
        {
            // 8192 is only the initial capacity; the builder grows as needed.
            var sb = new StringBuilder(8192);
            // Enumeration order of a ConcurrentDictionary is unspecified, so lines are not sorted
            // by key.
            foreach (var kvp in performanceDataCollection)
            {
                sb.Append(kvp.Key);
                sb.Append(": SamplesCount ");
                sb.Append(kvp.Value.SamplesCount);
                sb.Append(", Total synchronous time ");
                sb.Append(kvp.Value.TotalSynchronousTime.TotalMilliseconds);
                sb.Append(" ms, Total CPU time: ");
                sb.Append(kvp.Value.TotalCpuTime.TotalMilliseconds);
                sb.Append(" ms, Total wall time: ");
                sb.Append(kvp.Value.TotalWallTime.TotalMilliseconds);
                sb.AppendLine(" ms");
            }
            return sb.ToString();
        }
    }
}

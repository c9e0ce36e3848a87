/*
 * Aggregates profiler samples per string key in a ConcurrentDictionary, so Add can be called from
 * several threads. ToString renders one line of totals per key.
 */
using System.Collections.Concurrent;
using System.Text;

namespace PostSharp.Settings
{
    public class ProfilerPerformanceDataCollection
    {
        private readonly ConcurrentDictionary<string, ProfilerPerformanceData> performanceDataCollection = new ConcurrentDictionary<string, ProfilerPerformanceData>();

        public void Add(string key, ProfilerSample sample)
        {
            // The first sample for a key builds a new ProfilerPerformanceData. Later samples call
            // Add on the stored entry and store what it returns. Under contention
            // ConcurrentDictionary may run these delegates more than once, but only one result is
            // kept.
            this.performanceDataCollection.AddOrUpdate(key,
                k => new ProfilerPerformanceData(k, sample),
                (k, p) => p.Add(sample));
        }

        public override string ToString()
        {
            // 8192 is only the starting capacity, and the builder grows as needed.
            var sb = new StringBuilder(8192);

            // Enumeration tolerates concurrent Add calls but does not guarantee key order, and it
            // may or may not include samples added during the loop.
            foreach (var perfData in this.performanceDataCollection)
            {
                sb.Append(perfData.Key);
                sb.Append(": SamplesCount ");
                sb.Append(perfData.Value.SamplesCount);
                sb.Append(", Total synchronous time ");
                sb.Append(perfData.Value.TotalSynchronousTime.TotalMilliseconds);
                sb.Append(" ms, Total CPU time: ");
                sb.Append(perfData.Value.TotalCpuTime.TotalMilliseconds);
                sb.Append(" ms, Total wall time: ");
                sb.Append(perfData.Value.TotalWallTime.TotalMilliseconds);
                sb.AppendLine(" ms");
            }

            return sb.ToString();
        }
    }
}

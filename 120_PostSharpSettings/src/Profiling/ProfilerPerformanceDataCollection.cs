/*
 * Groups profiler samples by string key in a concurrent dictionary, creating a totals record on a
 * key's first sample and adding to it afterwards. It can also render all totals as text, one line
 * per key.
 */
using System.Collections.Concurrent;
using System.Text;
using JetBrains.Annotations;

namespace PostSharp.Settings.Profiling
{
    public class ProfilerPerformanceDataCollection
    {
        private readonly ConcurrentDictionary<string, ProfilerPerformanceData> performanceDataCollection = new();

        public void Add(string key, ProfilerSample sample)
        {
            // The add delegate seeds a new record from the sample, and the update delegate folds
            // the sample into the existing record.
            this.performanceDataCollection.AddOrUpdate(key,
                k => new ProfilerPerformanceData(k, sample),
                (_, p) => p.Add(sample));
        }

        /// <summary>
        /// After clearing, the next sample for any key starts a fresh record with a count of 1.
        /// </summary>
        public void Clear()
        {
            this.performanceDataCollection.Clear();
        }

        /// <summary>
        /// Dictionary enumeration does not lock and has no fixed order. Times are written as
        /// fractional milliseconds, for example "Foo: SamplesCount 2, Total synchronous time 8 ms,
        /// Total CPU time: 6.5 ms, Total wall time: 8 ms".
        /// </summary>
        public override string ToString()
        {
            // 8192 is only the builder's starting capacity, and it grows if the text is longer.
            var result = new StringBuilder(8192);
            foreach (var item in this.performanceDataCollection)
            {
                result.Append(item.Key);
                result.Append(": SamplesCount ");
                result.Append(item.Value.SamplesCount);
                result.Append(", Total synchronous time ");
                result.Append(item.Value.TotalSynchronousTime.TotalMilliseconds);
                result.Append(" ms, Total CPU time: ");
                result.Append(item.Value.TotalCpuTime.TotalMilliseconds);
                result.Append(" ms, Total wall time: ");
                result.Append(item.Value.TotalWallTime.TotalMilliseconds);
                result.AppendLine(" ms");
            }

            return result.ToString();
        }
    }
}

/*
 * Accumulates profiler samples under one name. The constructor seeds the totals from the first
 * sample with a count of 1, and Add sums each later sample's synchronous, CPU and wall times while
 * incrementing the count. The class is marked with PostSharp's Synchronized threading model.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [Synchronized]
    public class ProfilerPerformanceData
    {
        public ProfilerPerformanceData(string name, ProfilerSample sample)
        {
            Name = name;
            TotalSynchronousTime = sample.SynchronousTime;
            TotalCpuTime = sample.CpuTime;
            TotalWallTime = sample.WallTime;
            SamplesCount = 1;
        }

        public string Name { get; private set; }

        public TimeSpan TotalSynchronousTime { get; private set; }

        public TimeSpan TotalCpuTime { get; private set; }

        public TimeSpan TotalWallTime { get; private set; }

        public int SamplesCount { get; private set; }

        /// <summary>
        /// For example, wall times of 5 ms then 3 ms give TotalWallTime 8 ms and SamplesCount 2.
        /// Returning this lets the method act as the update value in AddOrUpdate.
        /// </summary>
        public ProfilerPerformanceData Add(ProfilerSample sample)
        {
            TotalSynchronousTime += sample.SynchronousTime;
            TotalCpuTime += sample.CpuTime;
            TotalWallTime += sample.WallTime;
            SamplesCount++;
            return this;
        }
    }
}

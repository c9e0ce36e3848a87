/*
 * Running totals of synchronous, CPU and wall time for one named profiling key, plus the number of
 * samples folded in. The [Synchronized] aspect makes calls on an instance take turns.
 */
using System;
using System.Collections.Concurrent;
using JetBrains.Annotations;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Profiling
{
    [Synchronized]
    public class ProfilerPerformanceData
    {
        /// <summary>
        /// An instance is never empty: it starts from its first sample with a count of 1.
        /// </summary>
        public ProfilerPerformanceData(string name, ProfilerSample sample)
        {
            this.Name = name;
            this.TotalSynchronousTime = sample.SynchronousTime;
            this.TotalCpuTime = sample.CpuTime;
            this.TotalWallTime = sample.WallTime;
            this.SamplesCount = 1;
        }

        public string Name { get; private set; }
        public TimeSpan TotalSynchronousTime { get; private set; }
        public TimeSpan TotalCpuTime { get; private set; }
        public TimeSpan TotalWallTime { get; private set; }
        public int SamplesCount { get; private set; }

        /// <summary>
        /// Returning this lets the method serve directly as the update delegate in the collection.
        /// For example, wall times of 3 ms and then 5 ms give a TotalWallTime of 8 ms and a
        /// SamplesCount of 2.
        /// </summary>
        public ProfilerPerformanceData Add(ProfilerSample sample)
        {
            this.TotalSynchronousTime += sample.SynchronousTime;
            this.TotalCpuTime += sample.CpuTime;
            this.TotalWallTime += sample.WallTime;
            this.SamplesCount++;
            return this;
        }
    }
}

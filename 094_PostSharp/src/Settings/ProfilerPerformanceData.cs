/*
 * Holds running totals of synchronous, CPU and wall time, plus a sample count, for one named
 * method. The constructor seeds the totals from a first sample. Add folds in each later sample and
 * returns the same instance. The class carries the Synchronized attribute from the threading
 * library.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

#pragma warning disable 414

namespace PostSharp.Settings
{
    [Synchronized]
    public class ProfilerPerformanceData
    {
        public ProfilerPerformanceData( string name, ProfilerSample sample )
        {
            this.Name = name;
            this.TotalSynchronousTime = sample.SynchronousTime;
            this.TotalCpuTime = sample.CpuTime;
            this.TotalWallTime = sample.WallTime;
            // Starts at 1 because the constructor already holds one sample's times.
            this.SamplesCount = 1;
        }

        public string Name
        {
            get;
            private set;
        }

        public TimeSpan TotalSynchronousTime
        {
            get;
            private set;
        }

        public TimeSpan TotalCpuTime
        {
            get;
            private set;
        }

        public TimeSpan TotalWallTime
        {
            get;
            private set;
        }

        public int SamplesCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Example: a wall total of 30 ms over 2 samples plus a 10 ms sample gives 40 ms and a
        /// count of 3; the instance is updated in place and returned.
        /// </summary>
        public ProfilerPerformanceData Add( ProfilerSample sample )
        {
            this.TotalSynchronousTime += sample.SynchronousTime;
            this.TotalCpuTime += sample.CpuTime;
            this.TotalWallTime += sample.WallTime;
            this.SamplesCount++;

            return this;
        }

    }
}

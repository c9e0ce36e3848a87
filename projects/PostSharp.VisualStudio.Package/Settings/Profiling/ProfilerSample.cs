using System;
using System.Diagnostics;

namespace PostSharp.Settings.Profiling
{
    /// <summary>
    /// The timing of one execution of a profiled method (<see cref="ProfileAttribute"/>): its wall time from start to
    /// stop, the part of it spent running (an async method's awaits are paused out) and the processor time of the
    /// process during that part.
    /// </summary>
    public sealed class ProfilerSample
    {
        private readonly Stopwatch wallWatch = new Stopwatch();
        private readonly Stopwatch synchronousWatch = new Stopwatch();
        private TimeSpan cpuTime;
        private TimeSpan cpuAtResume;

        public TimeSpan WallTime => this.wallWatch.Elapsed;

        public TimeSpan SynchronousTime => this.synchronousWatch.Elapsed;

        public TimeSpan CpuTime => this.cpuTime;

        public void Start()
        {
            this.wallWatch.Start();
            this.Resume();
        }

        public void Pause()
        {
            if ( this.synchronousWatch.IsRunning )
            {
                this.synchronousWatch.Stop();
                this.cpuTime += ProcessorTime() - this.cpuAtResume;
            }
        }

        public void Resume()
        {
            if ( !this.synchronousWatch.IsRunning )
            {
                this.cpuAtResume = ProcessorTime();
                this.synchronousWatch.Start();
            }
        }

        public void Stop()
        {
            this.Pause();
            this.wallWatch.Stop();
        }

        private static TimeSpan ProcessorTime()
        {
            using ( var process = Process.GetCurrentProcess() )
            {
                return process.TotalProcessorTime;
            }
        }
    }
}

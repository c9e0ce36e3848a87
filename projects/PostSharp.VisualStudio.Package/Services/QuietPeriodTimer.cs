using System;
using System.Threading;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Raises <see cref="Tick"/> once a quiet period of <see cref="Delay"/> has passed since the last
    /// <see cref="Restart"/>, so that a burst of changes gives one refresh. While paused (builds, solution loads),
    /// nothing ticks; a tick asked for in the meantime comes when the last pause ends. <see cref="Tick"/> is raised on
    /// the synchronization context of the thread that created the timer, if it has one.
    /// </summary>
    public sealed class QuietPeriodTimer : IDisposable
    {
        private readonly object sync = new object();
        private readonly SynchronizationContext synchronizationContext;
        private readonly Timer timer;
        private int pauseCount;
        private bool isPending;
        private bool isDisposed;

        public QuietPeriodTimer( TimeSpan delay )
        {
            this.Delay = delay;
            this.synchronizationContext = SynchronizationContext.Current;
            this.timer = new Timer( _ => this.OnTimerElapsed(), null, Timeout.Infinite, Timeout.Infinite );
        }

        public event EventHandler Tick;

        public TimeSpan Delay { get; set; }

        public bool IsPaused
        {
            get
            {
                lock ( this.sync )
                {
                    return this.pauseCount > 0;
                }
            }
        }

        /// <summary>Whether a tick is waiting: the quiet period is running, or a pause holds it back.</summary>
        public bool IsPending
        {
            get
            {
                lock ( this.sync )
                {
                    return this.isPending;
                }
            }
        }

        /// <summary>Starts the quiet period again; the tick comes when it ends.</summary>
        public void Restart()
        {
            lock ( this.sync )
            {
                if ( this.isDisposed )
                {
                    return;
                }

                this.isPending = true;

                if ( this.pauseCount == 0 )
                {
                    this.timer.Change( this.Delay, Timeout.InfiniteTimeSpan );
                }
            }
        }

        /// <summary>Ticks now, or as soon as the last pause ends.</summary>
        public void ForceNow()
        {
            lock ( this.sync )
            {
                if ( this.isDisposed )
                {
                    return;
                }

                this.isPending = true;

                if ( this.pauseCount > 0 )
                {
                    return;
                }

                this.timer.Change( Timeout.Infinite, Timeout.Infinite );
                this.isPending = false;
            }

            this.RaiseTick();
        }

        /// <summary>Holds ticks back until the returned cookie (or <see cref="Unpause"/>) ends the pause.</summary>
        public PauseCookie Pause()
        {
            lock ( this.sync )
            {
                this.pauseCount++;
                this.timer.Change( Timeout.Infinite, Timeout.Infinite );
            }

            return new PauseCookie( this );
        }

        public void Unpause()
        {
            lock ( this.sync )
            {
                if ( this.pauseCount == 0 )
                {
                    return;
                }

                this.pauseCount--;

                if ( this.pauseCount == 0 && this.isPending && !this.isDisposed )
                {
                    this.timer.Change( this.Delay, Timeout.InfiniteTimeSpan );
                }
            }
        }

        private void OnTimerElapsed()
        {
            lock ( this.sync )
            {
                if ( this.isDisposed || this.pauseCount > 0 || !this.isPending )
                {
                    return;
                }

                this.isPending = false;
            }

            if ( this.synchronizationContext != null )
            {
                this.synchronizationContext.Post( _ => this.RaiseTick(), null );
            }
            else
            {
                this.RaiseTick();
            }
        }

        private void RaiseTick() => this.Tick?.Invoke( this, EventArgs.Empty );

        public void Dispose()
        {
            lock ( this.sync )
            {
                this.isDisposed = true;
                this.isPending = false;
            }

            this.timer.Dispose();
        }

        /// <summary>Ends one pause when disposed; the default cookie ends none.</summary>
        public struct PauseCookie : IDisposable
        {
            private QuietPeriodTimer timer;

            internal PauseCookie( QuietPeriodTimer timer )
            {
                this.timer = timer;
            }

            public void Dispose()
            {
                var t = this.timer;
                this.timer = null;
                t?.Unpause();
            }
        }
    }
}

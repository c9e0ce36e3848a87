/*
 * Once the IDE has initialized, starts a timer that flushes feature-usage metrics every day, then
 * freezes the service. A failed flush is logged rather than thrown, and disposing stops the timer.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services
{
    [Export( typeof(IPackageExtensionService) )]
    [Freezable]
    internal class MetricsPersistenceService : IPackageExtensionService, IDisposable
    {
        [Reference]
        private System.Threading.Timer persistTimer;

        public void Dispose()
        {
            this.persistTimer.Dispose();
        }

        public void OnIdeInitialized()
        {
            // The first tick comes one day after initialization. Freeze is called only after the
            // timer field is assigned.
            this.persistTimer = new Timer( this.OnPersistTimerTick, null, TimeSpan.FromDays(1), TimeSpan.FromDays(1) );
            ((IFreezable) this).Freeze();
        }

        private void OnPersistTimerTick( object state )
        {
            try
            {
                MetricsUtilities.FlushFeatureUsage( true );
            }
            catch ( Exception e )
            {
                // The callback runs on a timer thread, so exceptions are caught and logged here
                // instead of escaping.
                ExceptionLogging.Instance.LogException( e, "Storing metrics" );
            }
        }
    }
}

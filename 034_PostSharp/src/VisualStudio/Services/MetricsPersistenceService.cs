/*
 * Once started, this service flushes collected feature-usage metrics once a day from a timer.
 * Dispose stops that timer if StartService created it.
 */
using PostSharp.Patterns.Model;
using PostSharp.Settings.Ceip;
using System;
using System.Threading;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services
{
    [Freezable]
    internal class MetricsPersistenceService : IAutoStartService
    {
        [Reference]
        private Timer persistTimer;

        public void Dispose()
        {
            this.persistTimer?.Dispose();
        }

        public void StartService()
        {
            // The first tick comes one day after start. The freeze follows the assignment because
            // a frozen object rejects later field changes.
            this.persistTimer = new Timer( this.OnPersistTimerTick, null, TimeSpan.FromDays(1), TimeSpan.FromDays( 1 ) );
            ((IFreezable) this).Freeze();
        }

        private void OnPersistTimerTick( object state )
        {
            MetricsUtilities.FlushFeatureUsage(true);
        }
    }
}

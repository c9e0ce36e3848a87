/*
 * Flushes feature-usage metrics once a day. OnIdeInitialized starts a timer with a one-day due
 * time and period, then freezes the object. Dispose stops the timer and expects OnIdeInitialized
 * to have created it.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services
{
    [Freezable]
    [Export( typeof(IPackageExtensionService) )]
    internal class MetricsPersistenceService : IPackageExtensionService, IDisposable
    {
        [Reference]
        private Timer persistTimer;


        public void Dispose()
        {
            this.persistTimer.Dispose();
        }

        /// <inheritdoc />
        public void OnIdeInitialized()
        {
            // The timer is assigned before Freeze, because a frozen object rejects later field
            // changes.
            this.persistTimer = new Timer( this.OnPersistTimerTick, null, TimeSpan.FromDays( 1 ), TimeSpan.FromDays( 1 ) );
            ((IFreezable) this).Freeze();
        }


        [ExceptionHandler]
        private void OnPersistTimerTick( object state )
        {
            MetricsUtilities.FlushFeatureUsage( true );
        }
    }
}

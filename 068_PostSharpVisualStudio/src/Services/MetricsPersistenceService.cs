/*
 * Flushes recorded feature-usage metrics once a day, using a timer started when the IDE finishes
 * initializing and disposed with the service.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services
{
    [Freezable]
    [Export( typeof(IPackageExtensionService) )]
    internal class MetricsPersistenceService : IPackageExtensionService
    {
        [Reference]
        private Timer persistTimer;

        public void Dispose()
        {
            this.persistTimer.Dispose();
        }

        public void OnIdeInitialized()
        {
            // The first flush happens one day after startup and then repeats daily. The timer is
            // assigned before Freeze because a frozen object's fields can no longer change.
            this.persistTimer = new Timer( this.OnPersistTimerTick, null, TimeSpan.FromDays( 1 ), TimeSpan.FromDays( 1 ) );
            ((IFreezable) this).Freeze();
        }

        [MonitorException]
        private void OnPersistTimerTick( object state )
        {
            MetricsUtilities.FlushFeatureUsage( true );
        }
    }
}

/*
 * Provides a shared base for debugger services. The constructor registers a deferred action that
 * runs once the global service provider initializes. That action fills the MEF imports, subscribes
 * to change events from both the debugger options and the solution options, and builds a
 * CachedDebuggerOptions snapshot. Each later change rebuilds that snapshot and then calls a
 * virtual hook that subclasses can override. WriteLine formats messages and sends them, with a
 * prefix, to an output pane when one is set.
 */
#region

using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;
using PostSharp.VisualStudio.Services.Configuration;
using Thread = System.Threading.Thread;
using ThreadStart = System.Threading.ThreadStart;
using PostSharp.VisualStudio.Services.SolutionOptions;

#endregion

namespace PostSharp.VisualStudio.Debugging.Client
{
    /// <summary>
    /// Base class for debugger service implementation classes.
    /// </summary>
    internal abstract class BaseDebuggerService : IPartImportsSatisfiedNotification
    {
        private IVsOutputWindowPane debugPane;

        [Import]
        private IOptionsService optionsService;

        [Import(typeof (SVsServiceProvider))] private IServiceProvider serviceProvider;

        /// <summary>
        /// Null until the deferred initialize action runs, then replaced with a fresh snapshot on
        /// every options change.
        /// </summary>
        protected CachedDebuggerOptions DebuggerOptions { get; private set; }

        [Import]
        private ISolutionOptions solutionOptions;

        protected BaseDebuggerService()
        {
            // Import services. We wait until import happens because we need to work over MEF.
            GlobalServiceProvider.AddInitializeAction(
                serviceProvider =>
                {
                    AttributedModelServices.SatisfyImportsOnce(serviceProvider, this);
                    this.optionsService.DebuggerOptions.Changed += this.OnDebuggerOptionsChanged;
                    // Both sources share one handler, so a change in either one rebuilds the
                    // snapshot from both.
                    this.solutionOptions.Changed += this.OnDebuggerOptionsChanged;
                    this.DebuggerOptions = new CachedDebuggerOptions(this.optionsService, this.solutionOptions);
                });
        }

        private void OnDebuggerOptionsChanged( object sender, EventArgs e )
        {
            // The snapshot is rebuilt before the hook runs, so overrides read the new values.
            this.DebuggerOptions = new CachedDebuggerOptions(this.optionsService, this.solutionOptions);
            this.OnDebuggerOptionsChanged();
        }

        protected virtual void OnDebuggerOptionsChanged()
        {
        }


        public virtual void OnImportsSatisfied()
        {
        }

       

        protected void WriteLine( string format, params object[] args )
        {
            // Without a pane, messages are dropped silently.
            if ( (object) this.debugPane != null )
            {
                // With no args the format string is used as is, so WriteLine("{x}") prints "{x}"
                // instead of making string.Format throw.
                string message = args.Length == 0 ? format : string.Format(format, args);

                this.debugPane.OutputStringThreadSafe("PostSharp: " + message + Environment.NewLine);
            }
        }
    }
}

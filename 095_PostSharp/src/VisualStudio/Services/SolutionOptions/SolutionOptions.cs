/*
 * Exposes two solution-level settings stored as properties of the ProjectDocument tied to the open
 * solution, and raises Changed whenever a setting is written or a build update starts. MEF exports
 * it as both ISolutionOptions and IPackageExtensionService. The build-event subscription is
 * attached only in OnIdeInitialized and removed in Dispose, so build starts trigger Changed only
 * between those two calls. Reads never create the document and fall back to a default when it is
 * absent. Writes create it if needed, save at once and then notify listeners.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Serialization;

namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    [Export(typeof(IPackageExtensionService))]
    [Export(typeof(ISolutionOptions))]
    [Synchronized]
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class SolutionOptions : ISolutionOptions, IPackageExtensionService, IDisposable
    {
        [Reference] private readonly BuildEventsObserver buildEventsObserver;

        [Reference] private readonly EnvDTE80.DTE2 dte;

        [ImportingConstructor]
        public SolutionOptions( [Required] BuildEventsObserver buildEventsObserver )
        {
            this.buildEventsObserver = buildEventsObserver;
            // Resolved once at construction from the global service provider and reused by every
            // property read and write.
            this.dte = (EnvDTE80.DTE2) ServiceProvider.GlobalProvider.GetService( typeof(SDTE) );
        }

        public event EventHandler Changed;

        public bool SolutionWideProcessingEnabled
        {
            get
            {
                // Returns false when the solution has no ProjectDocument yet.
                return this.GetProperty( "SolutionWideProcessingEnabled", false );
            }
            set
            {
                this.SetProperty( "SolutionWideProcessingEnabled", value );
            }
        }

        public DebuggerExtensionsMode DebuggerExtensionsMode
        {
            get
            {
                // Returns FromVisualStudioOnly when the solution has no ProjectDocument yet.
                return this.GetProperty<DebuggerExtensionsMode>( "DebuggerExtensionsMode", DebuggerExtensionsMode.FromVisualStudioOnly );
            }
            set
            {
                this.SetProperty( "DebuggerExtensionsMode", value );
            }
        }

        void IPackageExtensionService.OnIdeInitialized()
        {
            // Subscribed here rather than in the constructor, so build events reach this instance
            // only after IDE initialization.
            this.buildEventsObserver.UpdateStarted += this.BuildEventsObserverOnUpdateStarted;
        }

        void IDisposable.Dispose()
        {
            // Detaches the handler so the observer no longer holds a reference to this instance.
            this.buildEventsObserver.UpdateStarted -= this.BuildEventsObserverOnUpdateStarted;
        }

        private void BuildEventsObserverOnUpdateStarted( object sender, EventArgs eventArgs )
        {
            this.OnChanged();
        }

        private T GetProperty<T>( string propertyName, T defaultValue )
            where T : IConvertible
        {
            // Passing false keeps a plain read from creating a document, so reads have no side
            // effects.
            ProjectDocument projectService = ProjectDocument.GetInstance( this.dte.Solution, false );
            if ( projectService == null )
                return defaultValue;

            return projectService.GetPropertyValue<T>( propertyName, defaultValue );
        }

        private void SetProperty( string propertyName, object propertyValue )
        {
            // Passing true lets a write create the document when the solution has none.
            ProjectDocument projectService = ProjectDocument.GetInstance( this.dte.Solution, true );
            if ( projectService == null )
                return;

            // Values are stored as text via ToString, so a bool is written as "True" or "False"
            // and an enum as its member name. GetProperty converts them back through the
            // IConvertible-constrained T.
            projectService.SetProperty( propertyName, propertyValue.ToString(), true, false );
            projectService.Save();
            // Listeners are notified only after the save, so anything they read back sees the new
            // value.
            this.OnChanged();
        }

        private void OnChanged()
        {
            // With no subscribers this is a no-op.
            this.Changed?.Invoke( this, EventArgs.Empty );
        }
    }
}

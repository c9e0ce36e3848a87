/*
 * Keeps two solution-wide settings as properties of a per-solution project document, reached
 * through the IDE automation object, and raises Changed whenever a value is written or a build
 * update starts. Reads fall back to a default when no document exists, while writes create the
 * document if needed, save it and then notify. The build-observer subscription is added in
 * OnIdeInitialized and removed in Dispose.
 */
using System;
using System.ComponentModel.Composition;
using EnvDTE80;
using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    [Export(typeof(ISolutionOptions))]
    [Export(typeof(IPackageExtensionService))]
    [Synchronized]
    internal class SolutionOptions : ISolutionOptions, IPackageExtensionService
    {
        [Reference]
        private readonly BuildEventsObserver buildEventsObserver;
        [Reference]
        private readonly DTE2 dte;

        void IPackageExtensionService.OnIdeInitialized()
        {
            this.buildEventsObserver.UpdateStarted += this.BuildEventsObserverOnUpdateStarted;
        }

        void IDisposable.Dispose()
        {
            this.buildEventsObserver.UpdateStarted -= this.BuildEventsObserverOnUpdateStarted;
        }

        public event EventHandler Changed;

        public bool SolutionWideProcessingEnabled
        {
            get { return this.GetProperty("SolutionWideProcessingEnabled", false); }
            set { this.SetProperty( "SolutionWideProcessingEnabled", value ); }
        }

        public DebuggerExtensionsMode DebuggerExtensionsMode
        {
            get { return this.GetProperty("DebuggerExtensionsMode", DebuggerExtensionsMode.FromVisualStudioOnly); }
            set { this.SetProperty( "DebuggerExtensionsMode", value ); }
        }

        /// <summary>
        /// Forwards each update-start notification as Changed, so listeners re-read the settings
        /// then as well as after writes.
        /// </summary>
        private void BuildEventsObserverOnUpdateStarted(object sender, EventArgs eventArgs)
        {
            this.OnChanged();
        }

        /// <summary>
        /// Passes false so a read never creates the document; for a solution without one,
        /// SolutionWideProcessingEnabled reads as false.
        /// </summary>
        private T GetProperty<T>(string propertyName, T defaultValue)
            where T : IConvertible
        {
            var document = ProjectDocument.GetInstance(this.dte.Solution, false);
            if (document == null)
                return defaultValue;
            return document.GetPropertyValue(propertyName, defaultValue);
        }

        /// <summary>
        /// Values are stored as their ToString text, so DebuggerExtensionsMode.FromVisualStudioOnly
        /// is written as "FromVisualStudioOnly".
        /// </summary>
        private void SetProperty(string propertyName, object propertyValue)
        {
            var document = ProjectDocument.GetInstance( this.dte.Solution, createIfNotFound: true);
            // If the document still can't be obtained, the write is dropped and Changed is not
            // raised.
            if ( document == null )
                return;

            document.SetProperty( propertyName, propertyValue.ToString(), autoSave: true );
            document.Save();

            this.OnChanged();
        }

        private void OnChanged()
        {
            this.Changed?.Invoke( this, EventArgs.Empty );
        }

        [ImportingConstructor]
        protected SolutionOptions([Required]BuildEventsObserver buildEventsObserver )
        {
            this.buildEventsObserver = buildEventsObserver;
            // The automation object is taken from the global service provider once, at
            // construction.
            this.dte = (DTE2) ServiceProvider.GlobalProvider.GetService(typeof (SDTE));
        }
    }
}

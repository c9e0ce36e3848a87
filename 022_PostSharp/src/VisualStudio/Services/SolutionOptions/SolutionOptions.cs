/*
 * Exposes two solution-level settings that are read from and written to a solution-wide
 * ProjectDocument obtained through the DTE solution. Reads fall back to a caller-supplied default
 * when no document is returned. Writes store the value as text, save the document and raise
 * Changed. Changed is also raised whenever the build observer reports that an update started. That
 * subscription is made only after asynchronous initialization completes.
 */
using System;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Build;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.Serialization;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities;

namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    [Synchronized]
    [Aggregatable]
    internal class SolutionOptions : AsyncInitializedObject, ISolutionOptions
    {
        private BuildEventsObserver buildEventsObserver;

        [Child]
        private BuildEventsObserver BuildEventsObserver
        {
            get => this.buildEventsObserver;
            set => this.buildEventsObserver = value;
        }

        private DTE2 dte;

        [Child]
        private DTE2 Dte
        {
            get => this.dte;
            set => this.dte = value;
        }

        /// <summary>
        /// Waits for initialization first so the child observer is available before the handler is
        /// attached.
        /// </summary>
        async Task IAsyncAutoStartService.StartServiceAsync(CancellationToken cancellationToken)
        {
            await this.WhenInitializedAsync(cancellationToken);
            this.BuildEventsObserver.UpdateStarted += this.OnBuildEventsObserverUpdateStarted;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The handler is detached only when initialized, mirroring StartServiceAsync,
                // which attaches it only after initialization.
                if (this.IsInitialized)
                {
                    this.BuildEventsObserver.UpdateStarted -= this.OnBuildEventsObserverUpdateStarted;
                }
            }
        }

        public event EventHandler Changed;

        public bool SolutionWideProcessingEnabled
        {
            get => this.GetProperty<bool>(nameof(this.SolutionWideProcessingEnabled), false);
            set => this.SetProperty(nameof(this.SolutionWideProcessingEnabled), value);
        }

        public DebuggerExtensionsMode DebuggerExtensionsMode
        {
            get => this.GetProperty(nameof(this.DebuggerExtensionsMode), DebuggerExtensionsMode.FromVisualStudioOnly);
            set => this.SetProperty(nameof(this.DebuggerExtensionsMode), value);
        }


        private void OnBuildEventsObserverUpdateStarted(object sender, EventArgs eventArgs)
        {
            this.OnChanged();
        }

        /// <summary>
        /// Returns defaultValue when GetInstance yields null, so a missing solution document reads
        /// as false or FromVisualStudioOnly for the two settings.
        /// </summary>
        private T GetProperty<T>(string propertyName, T defaultValue) where T : IConvertible
        {
            ProjectDocument solutionDocument = ProjectDocument.GetInstance(this.Dte.Solution, false, false);

            if (solutionDocument != null)
                return solutionDocument.GetPropertyValue<T>(propertyName, defaultValue);

            else
                return defaultValue;
        }

        private void SetProperty(string propertyName, object propertyValue)
        {
            ProjectDocument solutionDocument = ProjectDocument.GetInstance( this.Dte.Solution, true, false);

            if (solutionDocument != null)
            {
                // The value is stored through ToString, so a bool becomes "True" or "False" and an
                // enum its member name; GetPropertyValue<T> converts it back on read.
                solutionDocument.SetProperty(propertyName, propertyValue.ToString(), true, false);
                solutionDocument.Save();
                // Changed fires only after a successful save; when no document is returned, the
                // set is silently ignored.
                this.OnChanged();
            }
        }

        [NotEventHandler]
        private void OnChanged() => this.Changed?.Invoke(this, EventArgs.Empty);
    }
}

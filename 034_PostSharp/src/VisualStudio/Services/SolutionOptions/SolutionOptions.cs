/*
 * Exposes two solution-wide settings that are read from and written to a configuration document
 * obtained from the current DTE solution. Reads fall back to a supplied default when no document
 * is available. Each successful write is saved at once and raises Changed. Changed is also raised
 * whenever the build events observer reports an update starting. StartServiceAsync subscribes to
 * that observer only after initialization completes, and Dispose unsubscribes.
 */
using System;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

using PostSharp.VisualStudio.Services.Serialization;
using PostSharp.VisualStudio.Services.Threading;
using PostSharp.VisualStudio.Utilities;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.SolutionOptions
{
    [Synchronized]
    [HasInherited]
    partial class SolutionOptions : AsyncInitializedObject, ISolutionOptions, IAsyncAutoStartService, IDisposable
    {
        [Reference] private BuildEventsObserver buildEventsObserver;
        [Reference] private DTE2 dte;
        private event EventHandler changed;

        /// <summary>
        /// The observer is used only after WhenInitializedAsync completes, so the subscription is
        /// made after initialization.
        /// </summary>
        async Task IAsyncAutoStartService.StartServiceAsync()
        {
            await this.WhenInitializedAsync();

            this.buildEventsObserver.UpdateStarted += this.BuildEventsObserverOnUpdateStarted;
        }

        void IDisposable.Dispose()
        {
            // The observer field may not be set, so unsubscribing is skipped in that case.
            if (this.buildEventsObserver != null)
            {
                this.buildEventsObserver.UpdateStarted -= this.BuildEventsObserverOnUpdateStarted;
            }
        }

        /// <summary>
        /// Every update start is reported as a change, even when no setting was written.
        /// </summary>
        private void BuildEventsObserverOnUpdateStarted(object sender, EventArgs eventArgs)
        {
            this.OnChanged();
        }

        public event EventHandler Changed
        {
            add => this.changed += value;
            remove => this.changed -= value;
        }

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

        private T GetProperty<T>(string propertyName, T defaultValue)
            where T : IConvertible
        {
            // Reads pass false to GetInstance and writes pass true; a null result here yields the
            // default.
            var solutionCfg = ProjectDocument.GetInstance(this.dte.Solution, false);

            if (solutionCfg != null)
            {
                return solutionCfg.GetPropertyValue<T>(propertyName, defaultValue);
            }

            return defaultValue;
        }

        private void SetProperty(string propertyName, object propertyValue)
        {
            var solutionCfg = ProjectDocument.GetInstance(this.dte.Solution, true);

            if (solutionCfg != null)
            {
                // Values are stored as their ToString() text, e.g. true becomes "True" and an enum
                // its member name. If no document was obtained, nothing is saved and Changed is
                // not raised.
                solutionCfg.SetProperty(propertyName, propertyValue.ToString(), true, false);
                solutionCfg.Save();
                this.OnChanged();
            }
        }

        private void OnChanged()
        {
            this.changed?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Provides one exported service that hands out the IDE's option groups: advanced, editor, aspect
 * explorer, metrics, debugger and learning hub. Each group is built on the first read of its
 * property, with this service passed in, and the same instance is reused after that. The
 * constructor opens or creates a writable subkey under the user-settings registry root and exposes
 * it as RegistryKey, so the group objects can reach it through the service they receive. Requests
 * to show the general and licensing pages are passed on to the IDE service.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Aspects;
using PostSharp.VisualStudio.View.Options;

namespace PostSharp.VisualStudio.Services.Configuration
{
    [Immutable]
    [Export(typeof(IOptionsService))]
    internal class OptionsService : IOptionsService, IPackageExtensionService
    {
        #region Fields

        [Reference] private readonly IIdeService ideService;

        /// <summary>
        /// Lazy built from a factory alone uses thread-safe execution-and-publication mode, so
        /// concurrent first reads of a property still produce just one group instance.
        /// </summary>
        [Reference] private readonly Lazy<IAdvancedOptions> advancedOptions;
        [Reference] private readonly Lazy<IEditorOptions> editorOptions;
        [Reference] private readonly Lazy<IAspectExplorerOptions> aspectExplorerOptions;
        [Reference] private readonly Lazy<IMetricsOptions> metricsOptions;
        [Reference] private readonly Lazy<IDebuggerOptions> debuggerOptions;
        [Reference] private readonly Lazy<ILearningHubOptions> learningHubOptions;

        #endregion

        #region Properties

        public IAdvancedOptions AdvancedOptions => this.advancedOptions.Value;

        public IEditorOptions EditorOptions => this.editorOptions.Value;

        public IAspectExplorerOptions AspectExplorerOptions => this.aspectExplorerOptions.Value;

        public IMetricsOptions MetricsOptions => this.metricsOptions.Value;

        public ILearningHubOptions LearningHubOptions => this.learningHubOptions.Value;

        public IDebuggerOptions DebuggerOptions => this.debuggerOptions.Value;

        #endregion

        #region IOptionsService

        void IOptionsService.ShowGeneralOptionsPage()
        {
            // Only the page type is passed on; finding and opening the page is left to the IDE
            // service.
            this.ideService.ShowOptionPage(typeof(GeneralOptionsPage));
        }

        void IOptionsService.ShowLicensingOptionsPage()
        {
            this.ideService.ShowOptionPage(typeof(LicensingOptionsPage));
        }

        /// <summary>
        /// Set once in the constructor; the private setter is not used anywhere else in this class.
        /// </summary>
        [Child(DisableBehaviorPropagation = true)] public RegistryKey RegistryKey { get; private set; }

        #endregion

        #region IPackageExtensionService

        /// <summary>
        /// There is no startup work, because every option group is created on demand through its
        /// Lazy field.
        /// </summary>
        void IPackageExtensionService.OnIdeInitialized()
        {
        }

        public void Dispose()
        {
        }

        #endregion

        private IAdvancedOptions NewAdvancedOptions() => new AdvancedOptions(this);

        private IEditorOptions NewEditorOptions() => new EditorOptions(this);

        private IAspectExplorerOptions NewAspectExplorerOptions() => new AspectExplorerOptions(this);

        private IMetricsOptions NewMetricsOptions() => new MetricsOptions(this);

        private IDebuggerOptions NewDebuggerOptions() => new DebuggerOptions(this);

        private ILearningHubOptions NewLearningHubOptions() => new LearningHubOptions(this);

        protected OptionsService(SVsServiceProvider serviceProvider, IIdeService ideService)
        {
            // The final argument asks for a writable root, which both the writable open and the
            // create on the next line need.
            var hiveKey = VSRegistry.RegistryRoot(serviceProvider, __VsLocalRegistryType.RegType_UserSettings, true);
            // OpenSubKey returns null when the subkey does not exist, so the fallback creates it;
            // either path leaves a writable key.
            this.RegistryKey = hiveKey.OpenSubKey( "PostSharp", true ) ?? hiveKey.CreateSubKey("PostSharp");
            this.ideService = ideService;

            // Each factory captures this but runs only on the first property read, which comes
            // after construction, so group objects always receive a fully initialized service.
            this.advancedOptions = new Lazy<IAdvancedOptions>( () => new AdvancedOptions(this) );
            this.editorOptions = new Lazy<IEditorOptions>( () => new EditorOptions( this ) );
            this.aspectExplorerOptions = new Lazy<IAspectExplorerOptions>( () => new AspectExplorerOptions( this ) );
            this.metricsOptions = new Lazy<IMetricsOptions>( () => new MetricsOptions(this));
            this.debuggerOptions = new Lazy<IDebuggerOptions>( () => new DebuggerOptions(this));
            this.learningHubOptions = new Lazy<ILearningHubOptions>( () => new LearningHubOptions(this) );
        }
    }
}

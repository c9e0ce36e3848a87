/*
 * Provides the extension's options through a MEF-exported IOptionsService, backed by a PostSharp
 * subkey of the Visual Studio user-settings registry root. The constructor opens that subkey for
 * writing, creating it when it is absent. It then wraps each options group in a Lazy whose factory
 * builds the group from this service. A group is built only on the first read of its property and
 * is reused afterwards. The two Show methods hand an options page type to the IDE service.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Options;

namespace PostSharp.VisualStudio.Services.Configuration
{
    /// <summary>
    /// Under PostSharp's immutable threading model, fields are assigned only in the constructor;
    /// fields marked Reference point to objects outside this one, while the Child registry key is
    /// treated as part of it.
    /// </summary>
    [Immutable]
    [Export(typeof(IOptionsService))]
    internal class OptionsService : IOptionsService
    {
        [Reference]
        private readonly IIdeService ideService;
        [Reference]
        private readonly Lazy<IAdvancedOptions> advancedOptions;
        [Reference]
        private readonly Lazy<IEditorOptions> editorOptions;
        [Reference]
        private readonly Lazy<IAspectExplorerOptions> aspectExplorerOptions;
        [Reference]
        private readonly Lazy<IMetricsOptions> metricsOptions;
        [Reference]
        private readonly Lazy<IDebuggerOptions> debuggerOptions;
        [Reference]
        private readonly Lazy<INuGetOptions> nuGetOptions;
        [Reference]
        private readonly Lazy<ILearningHubOptions> learningHubOptions;

        /// <summary>
        /// MEF calls this constructor and supplies the Visual Studio service provider and the IDE
        /// service.
        /// </summary>
        [ImportingConstructor]
        public OptionsService(SVsServiceProvider serviceProvider, IIdeService ideService)
        {
            // The final true asks for a writable root, so the subkey below can be created and
            // opened for writing.
            RegistryKey rootKey = VSRegistry.RegistryRoot(serviceProvider, __VsLocalRegistryType.RegType_UserSettings, true);
            // OpenSubKey returns null when the subkey does not exist, so the first run falls
            // through to CreateSubKey and later runs reuse the existing key.
            this.registryKey = rootKey.OpenSubKey("PostSharp", true) ?? rootKey.CreateSubKey("PostSharp");
            this.ideService = ideService;
            // The Lazy(Func) constructor is thread-safe by default, so concurrent first reads of a
            // property build the group only once.
            this.advancedOptions = new Lazy<IAdvancedOptions>(this.CreateLazyAdvancedOptions);
            this.editorOptions = new Lazy<IEditorOptions>(this.CreateLazyEditorOptions);
            this.aspectExplorerOptions = new Lazy<IAspectExplorerOptions>(this.CreateLazyAspectExplorerOptions);
            this.metricsOptions = new Lazy<IMetricsOptions>(this.CreateLazyMetricsOptions);
            this.debuggerOptions = new Lazy<IDebuggerOptions>(this.CreateDebuggerOptions);
            this.nuGetOptions = new Lazy<INuGetOptions>(this.createNuGetOptions);
            this.learningHubOptions = new Lazy<ILearningHubOptions>(this.createLearningHubOptions);
        }

        /// <summary>
        /// Each options property forces its Lazy on first access and returns that same instance on
        /// every later read.
        /// </summary>
        public IAdvancedOptions AdvancedOptions
        {
            get
            {
                return this.advancedOptions.Value;
            }
        }

        public IEditorOptions EditorOptions
        {
            get
            {
                return this.editorOptions.Value;
            }
        }

        public IAspectExplorerOptions AspectExplorerOptions
        {
            get
            {
                return this.aspectExplorerOptions.Value;
            }
        }

        public IMetricsOptions MetricsOptions
        {
            get
            {
                return this.metricsOptions.Value;
            }
        }

        public ILearningHubOptions LearningHubOptions
        {
            get
            {
                return this.learningHubOptions.Value;
            }
        }

        public IDebuggerOptions DebuggerOptions {
            get
            {
                return this.debuggerOptions.Value;
            }
        }

        public INuGetOptions NuGetOptions {
            get
            {
                return this.nuGetOptions.Value;
            }
        }

       

        /// <summary>
        /// These explicit interface implementations are reachable only through IOptionsService, and
        /// each forwards its page type to the IDE service.
        /// </summary>
        void IOptionsService.ShowGeneralOptionsPage()
        {
            this.ideService.ShowOptionPage(typeof(GeneralOptionsPage));
        }

        void IOptionsService.ShowLicensingOptionsPage()
        {
            this.ideService.ShowOptionPage(typeof(LicensingOptionsPage));
        }

        [Child(DisableBehaviorPropagation = true)]
        private RegistryKey registryKey;

        /// <summary>
        /// Exposes the same key that the constructor opened or created.
        /// </summary>
        [Child(DisableBehaviorPropagation = true)]
        public RegistryKey RegistryKey
        {
            get { return this.registryKey; }
        }

        void IPackageExtensionService.OnIdeInitialized()
        {

        }


        public void Dispose()
        {

        }



        /// <summary>
        /// Each factory passes this service to the group it creates. The factories run on the first
        /// property read, after the constructor has assigned registryKey, so the key is already set
        /// when any group is built.
        /// </summary>
        private IAdvancedOptions CreateLazyAdvancedOptions()
        {
            return new AdvancedOptions(this);
        }

        private IEditorOptions CreateLazyEditorOptions()
        {
            return new EditorOptions(this);
        }

        private IAspectExplorerOptions CreateLazyAspectExplorerOptions()
        {
            return new AspectExplorerOptions(this);
        }

        private IMetricsOptions CreateLazyMetricsOptions()
        {
            return new MetricsOptions(this);
        }



        private IDebuggerOptions CreateDebuggerOptions()
        {
            return new DebuggerOptions(this);
        }

        private INuGetOptions createNuGetOptions()
        {
            return new NuGetOptions(this);
        }


        private ILearningHubOptions createLearningHubOptions()
        {
            return new LearningHubOptions(this);
        }
    }
}

/*
 * Shared base for quick actions. The constructor fixes the caption, rule and default visibility.
 * Initialize then has MEF fill the imported service properties, and subclasses build one instance
 * per context through CreateInstance. Because only Initialize fills the imports, the service
 * properties stay null until it has run.
 */
using System;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.Packages.NuGet;
using System.ComponentModel.Composition;
using Version = System.Version;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    public abstract class QuickAction : IQuickAction
    {
        protected QuickAction( QuickActionRule rule, [NotNull] string caption )
        {
            this.Caption = caption;
            this.DefaultVisibility = QuickActionVisibility.Default;
            this.Rule = rule;
        }

        public abstract Version RequiredVersion { get; }

        [Reference, Import] internal IPackageService PackageService { get; private set; }

        [Import, Reference] internal INuGetService NugetPackageService { get; private set; }

        [Reference, Import] internal IIdeService IdeService { get; private set; }

        /// <summary>
        /// AllowDefault lets composition succeed when no IAssistantService export exists, which
        /// leaves this property null, so callers have to check it before use.
        /// </summary>
        [Reference]
        [Import( AllowDefault = true )]
        internal IAssistantService AssistantService { get; private set; }

        [Reference, Import] internal IOptionsService OptionsService { get; private set; }

        [Reference]
        public QuickActionRule Rule { get; private set; }

        /// <summary>
        /// Defaults to the runtime type's full name, so each subclass gets its own id unless it
        /// overrides this. PopulateAssistantTasks copies this value into the assistant content.
        /// </summary>
        public virtual string Id => this.GetType().FullName;

        [Reference]
        public QuickActionCategory Category { get; protected set; }

        public QuickActionVisibility DefaultVisibility { get; protected set; }

        public bool IsEnabled => true;

        /// <summary>
        /// An action acts as its own properties object for callers that work through
        /// IQuickActionProperties.
        /// </summary>
        IQuickAction IQuickActionProperties.QuickAction => this;

        public float Priority { get; protected set; }

        public string Caption { get; private set; }

        public string Description { get; protected set; }

        public virtual bool IsGroup => false;

        /// <summary>
        /// This explicit implementation hands out the concrete rule through the interface type.
        /// </summary>
        IQuickActionRule IQuickAction.Rule => this.Rule;

        public virtual void PopulateAssistantTasks( AssistantContent assistantContent )
        {
            assistantContent.Id = this.Id;
        }

        public virtual void Initialize( ICompositionService compositionService )
        {
            // Fills the [Import] properties of this object from the given container, so it must
            // run before any service property is read.
            compositionService.SatisfyImportsOnce( this );
        }

        public abstract IQuickActionInstance CreateInstance( QuickActionContext context );
    }
}

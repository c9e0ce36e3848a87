/*
 * Serves as the abstract base for quick actions. It stores the rule, caption, category,
 * visibility, priority and description, which subclasses fill through the constructor and
 * protected setters. The service properties marked [Import] stay unset until Initialize runs
 * composition on the object, so Initialize must be called before any member that relies on those
 * services. Subclasses provide the version requirement and CreateInstance, which turns the action
 * into an instance for a given QuickActionContext.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using System;
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Formatters;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Assistant;
    using PostSharp.VisualStudio.Services.Configuration;
    using PostSharp.VisualStudio.Services.Packages.NuGet;
    using PostSharp.VisualStudio.Services.Packages;

    /// <summary>
    /// Base implementation of an action.
    /// </summary>
    [Freezable]
    public abstract class QuickAction : IQuickAction, IQuickActionProperties
    {
        [Import]
        [Reference]
        internal IPackageService PackageService { get; private set; }

        [Import]
        [Reference]
        internal INuGetService NugetPackageService { get; private set; }

        [Import]
        [Reference]
        internal IIdeService IdeService { get; private set; }

        /// <summary>
        /// AllowDefault means composition succeeds even without an assistant service, so this
        /// property can still be null after Initialize and callers must check it.
        /// </summary>
        [Import(AllowDefault = true)]
        [Reference]
        internal IAssistantService AssistantService { get; private set; }

        [Import]
        [Reference]
        internal IOptionsService OptionsService { get; private set; }

        [Reference]
        public QuickActionRule Rule { get; private set; }

        /// <summary>
        /// Defaults to the runtime type's full name, so all instances of one subclass share the
        /// same Id unless a subclass overrides it.
        /// </summary>
        public virtual string Id => this.GetType().FullName;

        [Reference]
        public QuickActionCategory Category { get; protected set; }

        public QuickActionVisibility DefaultVisibility { get; protected set; }

        public bool IsEnabled => true;

        /// <summary>
        /// The action acts as its own properties object.
        /// </summary>
        IQuickAction IQuickActionProperties.QuickAction => this;

        public float Priority { get; protected set; }

        public string Caption { get; private set; }

        public string Description { get; protected set; }

        public abstract Version RequiredVersion { get; }

        public virtual bool IsGroup => false;

        IQuickActionRule IQuickAction.Rule => this.Rule;

        /// <summary>
        /// Overrides that skip calling the base leave the assistant content without this action's
        /// Id.
        /// </summary>
        public virtual void PopulateAssistantTasks( AssistantContent assistantContent )
        {
            assistantContent.Id = this.Id;
        }

        public abstract IQuickActionInstance CreateInstance( QuickActionContext context );

        public virtual void Initialize( ICompositionService compositionService )
        {
            // This fills the [Import] properties declared above.
            compositionService.SatisfyImportsOnce( this );
        }

        protected QuickAction( QuickActionRule rule, string caption )
        {
            this.Caption = caption;
            // Every action starts with Default visibility; subclasses can change it through the
            // protected setter.
            this.DefaultVisibility = QuickActionVisibility.Default;
            this.Rule = rule;
        }
    }
}

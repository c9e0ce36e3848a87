/*
 * Base for a quick-action rule: a MEF part whose actions, filters and accepted projects, targets
 * and attributes decide where its actions apply. The constructor records the accepted scope. Once
 * MEF has satisfied the imports, OnImportsSatisfied gets the composition service from the Visual
 * Studio service provider and asks the subclass for its actions. It then runs the Initialize hook
 * and initializes and freezes each action. Filters and actions are held as child collections, and
 * the project set and services as references.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.ProjectControlPanel;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.VisualStudio.Utils;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [FreezableComponent]
    [Freezable]
    public abstract class QuickActionRule : IQuickActionRule, IPartImportsSatisfiedNotification
    {
        [Reference]
        private global::System.ComponentModel.Composition.ICompositionService compositionService;

        private readonly MulticastTargets acceptableTargets;
        private readonly MulticastAttributes acceptableAttributes;

        [Reference]
        [Import]
        private global::System.Lazy<global::Microsoft.VisualStudio.Shell.SVsServiceProvider> serviceProvider;

        public global::System.ComponentModel.Composition.ICompositionService CompositionService
        {
            get
            {
                // Only OnImportsSatisfied sets this field, so reading the property before imports
                // are satisfied throws instead of returning null.
                if ( this.compositionService == null )
                {
                    throw new AssertionFailedException();
                }

                return this.compositionService;
            }
        }

        public IList<IQuickAction> Actions
        {
            get { return this.quickActions; }
        }

        public MulticastTargets AcceptableTargets
        {
            get { return this.acceptableTargets; }
        }

        public MulticastAttributes AcceptableAttributes
        {
            get { return this.acceptableAttributes; }
        }

        [Reference]
        public PackageCompatibilitySet AcceptableProjects { get; private set; }

        public IEnumerable<IQuickActionFilter> Filters
        {
            get { return this.filters; }
        }

        /// <summary>
        /// The filter gets its imports from the composition service only once that service is set.
        /// A filter added earlier, for example from the constructor, goes into the list without
        /// them.
        /// </summary>
        protected void AddFilter( IQuickActionFilter filter )
        {
            if (this.compositionService != null)
            {
                global::System.ComponentModel.Composition.AttributedModelServices.SatisfyImportsOnce(this.compositionService, filter);
            }

            this.filters.Add( filter );
        }

        [Child]
        private AdvisableCollection<IQuickActionFilter> filters = new AdvisableCollection<IQuickActionFilter>();

        [Child]
        private AdvisableCollection<IQuickAction> quickActions;

        protected QuickActionRule(PackageCompatibilitySet acceptableProjects, MulticastTargets acceptableTargets,
            MulticastAttributes acceptableAttributes)
        {
            this.quickActions = new AdvisableCollection<IQuickAction>();

            // Targets
            this.AcceptableProjects = acceptableProjects;
            this.acceptableTargets = acceptableTargets;
            // The given attributes are not stored as passed but merged with
            // MulticastAttributes.All by the comparer helper.
            this.acceptableAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(acceptableAttributes, MulticastAttributes.All);
        }
        
        protected abstract void PopulateActions( IList<IQuickAction> quickActions );
        
        /// <summary>
        /// The steps run in a fixed order: the service is resolved first, then the list is filled,
        /// then Initialize runs. So AddFilter and subclass code running in or after PopulateActions
        /// can use CompositionService.
        /// </summary>
        public virtual void OnImportsSatisfied()
        {
            this.compositionService = ((IComponentModel)((global::System.IServiceProvider) this.serviceProvider.Value)
                .GetService(typeof(global::Microsoft.VisualStudio.ComponentModelHost.SComponentModel)))
                .DefaultCompositionService;

            this.PopulateActions( this.quickActions );

            // Runs after PopulateActions, so overrides see the full action list, and before any
            // action is initialized or frozen.
            this.Initialize();

            foreach (var resolution in this.quickActions)
            {
                // Each action gets the same composition service and is frozen right after. It is
                // cast to IFreezable, so every action put in the list must implement that
                // interface.
                resolution.Initialize(this.compositionService);
                ((IFreezable) resolution).Freeze();
            }
        }

        /// <summary>
        /// Empty hook that derived rules can override for setup after their actions exist.
        /// </summary>
        protected virtual void Initialize()
        {
        }
    }
}

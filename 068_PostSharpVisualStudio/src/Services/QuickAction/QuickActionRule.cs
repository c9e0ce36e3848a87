/*
 * Base class for quick-action rules that are built by composition. When imports are satisfied, it
 * takes the composition service from the Visual Studio component model. It then has the derived
 * class fill the action list and runs the Initialize hook. Finally it initializes and freezes each
 * action. Filters go through AddFilter, which composes them only once the composition service is
 * known. MulticastTargetsEx splits a flag set into single-bit flags.
 */
using PostSharp.Extensibility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Utils;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Services.TargetFramework;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// A rule that provides a set of quick actions.
    /// </summary>
    [FreezableComponent]
    public abstract class QuickActionRule : IQuickActionRule, IPartImportsSatisfiedNotification
    {
        private readonly MulticastTargets acceptableTargets;
        private readonly MulticastAttributes acceptableAttributes;

        /// <summary>
        /// Gets the <see cref="MulticastTargets"/> value that is accepted by the action.
        /// </summary>
        public MulticastTargets AcceptableTargets => this.acceptableTargets;

        /// <summary>
        ///Gets the <see cref="MulticastAttributes"/> that the action is compatible with.
        /// </summary>
        public MulticastAttributes AcceptableAttributes => this.acceptableAttributes;

        [Child]
        private AdvisableCollection<IQuickActionFilter> filters = new AdvisableCollection<IQuickActionFilter>();

        public IEnumerable<IQuickActionFilter> Filters => this.filters;

        /// <summary>
        /// A filter added before OnImportsSatisfied has set the composition service is stored
        /// without its imports being satisfied.
        /// </summary>
        protected void AddFilter(IQuickActionFilter filter)
        {
            if (this.compositionService != null)
            {
                this.compositionService.SatisfyImportsOnce(filter);
            }
            this.filters.Add(filter);

        }

        public IList<IQuickAction> Actions => this.quickActions;

        [Import]
        [Reference]
        Lazy<SVsServiceProvider> serviceProvider;

        [Reference]
        ICompositionService compositionService;

        /// <summary>
        /// Throws until OnImportsSatisfied has run, so derived classes can use it from
        /// PopulateActions or Initialize but not from their constructors.
        /// </summary>
        public ICompositionService CompositionService
        {
            get
            {
                if (this.compositionService == null)
                {
                    throw new AssertionFailedException();
                }
                return this.compositionService;
            }
        }

        [Child]
        private AdvisableCollection<IQuickAction> quickActions = new AdvisableCollection<IQuickAction>();

        /// <summary>
        /// Implemented by derived classes to populate the list of actions.
        /// </summary>
        /// <param name="quickActions"></param>
        protected abstract void PopulateActions(IList<IQuickAction> quickActions);

        protected virtual void Initialize() { }

        /// <summary>
        /// Gets the target framework products on which the products relies.
        /// </summary>
        [Reference]
        public PackageCompatibilitySet AcceptableProjects { get; private set; }

        /// <summary>
        /// The order matters: the composition service is set first, so AddFilter calls made from
        /// PopulateActions or Initialize compose their filters and CompositionService does not
        /// throw.
        /// </summary>
        public virtual void OnImportsSatisfied()
        {
            // The lazy service provider is resolved here, once composition has supplied it.
            this.compositionService = ((IComponentModel)((IServiceProvider)this.serviceProvider.Value).GetService(typeof(SComponentModel))).DefaultCompositionService;
            this.PopulateActions(this.quickActions);
            this.Initialize();

            // Each action gets the composition service before it is frozen, so its Initialize can
            // still change its state.
            foreach (var action in this.quickActions)
            {
                action.Initialize(this.compositionService);
                ((IFreezable)action).Freeze();
            }
        }

        protected QuickActionRule(PackageCompatibilitySet acceptableProjects, MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes)
        {
            this.AcceptableProjects = acceptableProjects;
            this.acceptableTargets = acceptableTargets;
            // The given attributes are passed through the comparer's override together with
            // MulticastAttributes.All, and the stored value is its result.
            this.acceptableAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(acceptableAttributes, MulticastAttributes.All);
        }
    }

    public static class MulticastTargetsEx
    {
        /// <summary>
        /// Not defined in MulticastTargets but appears among possibly targets applied
        /// to register services.
        /// </summary>
        public const MulticastTargets Namespace = (MulticastTargets)0x4000;

        /// <summary>
        /// Calls the action once for each set bit, lowest bit first, passing a value with only that
        /// bit set; with two bits set it runs twice, and with no bits set it never runs.
        /// </summary>
        public static void EnumerateTargets(this MulticastTargets targets, Action<MulticastTargets> action)
        {
            for (var flagIndex = 0; flagIndex < 32; flagIndex++)
            {
                var flag = (MulticastTargets)(1 << flagIndex);
                // A bit counts as present when masking with it leaves anything other than
                // MulticastTargets.Default, the zero value.
                if ((targets & flag) != MulticastTargets.Default)
                {
                    action(flag);
                }
            }
        }
    }
}

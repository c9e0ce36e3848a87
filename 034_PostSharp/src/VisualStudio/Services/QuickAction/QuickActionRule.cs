/*
 * Describes which projects, declaration targets and attributes a quick-action rule applies to, and
 * holds the rule's child lists of filters and actions. Subclasses fill both lists through
 * AddFilter and AddAction, and AddAction calls the overridable OnActionAdded hook after storing
 * each action.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction
{
   [Immutable]
   public abstract class QuickActionRule : IQuickActionRule
    {
        [Child]
        AdvisableCollection<IQuickActionFilter> filters { get; set; } = new AdvisableCollection<IQuickActionFilter>();

        [Child]
        AdvisableCollection<IQuickAction> quickActions { get; set; } = new AdvisableCollection<IQuickAction>();
        
        /// <summary>
        /// Returns the live collection itself rather than a copy, so callers see actions added
        /// later.
        /// </summary>
        public IList<IQuickAction> Actions 
        {
            get
            {
                return quickActions;
            }
        }

        public PostSharp.Extensibility.MulticastTargets AcceptableTargets { get; }

        public PostSharp.Extensibility.MulticastAttributes AcceptableAttributes { get; }

        /// <summary>
        /// Marked as a reference, unlike the two collections, which are children of the rule.
        /// </summary>
        [Reference]
        public PackageCompatibilitySet AcceptableProjects { get; }

        public IList<IQuickActionFilter> Filters
        {
            get
            {
                return filters;
            }
        }

        protected void AddFilter( IQuickActionFilter filter )
        {
            this.filters.Add( filter );
        }

        protected void AddAction( IQuickAction action )
        {
            this.quickActions.Add( action );
            // The hook runs only after the action is already in the list.
            this.OnActionAdded( action );
        }

        protected virtual void OnActionAdded( IQuickAction action )
        {

        }


        protected QuickActionRule( PackageCompatibilitySet acceptableProjects, MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes )
        {
            this.AcceptableProjects = acceptableProjects;         
            this.AcceptableTargets = acceptableTargets;
            // The given attributes are not stored as passed; they go through
            // OverrideMulticastAttributes with All as the base.
            this.AcceptableAttributes = MulticastAttributesComparer.OverrideMulticastAttributes( acceptableAttributes, MulticastAttributes.All );
        }
    }
}

/*
 * Describes a quick-action filter on the declaring type. It reports the DeclaringType kind and
 * exposes a set of nested filters through Filters. It also holds a settable flag saying whether a
 * declaring type is required.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Model;
using PostSharp.Model.Operations;
using PostSharp.Patterns.Collections;
using PostSharp.VisualStudio.Services.CodeNavigation;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public partial class DeclaringTypeFilter : IQuickActionFilter
    {
        /// <summary>
        /// Marked as a child so the nested filters belong to this object's graph. Because the
        /// collection is a hash set, repeated constructor entries that compare equal are kept once.
        /// </summary>
        [Child]
        private AdvisableHashSet<IQuickActionFilter> declaringTypeFilters;

        public QuickActionFilterKind Kind => QuickActionFilterKind.DeclaringType;

        public IEnumerable<IQuickActionFilter> Filters => this.declaringTypeFilters;

        public bool RequiresDeclaringType { get; set; }

        protected DeclaringTypeFilter(bool requiresDeclaringType, IQuickActionFilter[] declaringTypeFilters, ConstructorDepth __depth)
        {
            this.declaringTypeFilters = new AdvisableHashSet<IQuickActionFilter>(declaringTypeFilters);
            this.RequiresDeclaringType = requiresDeclaringType;
            // OnInstanceConstructed runs only when __depth is zero, so a constructor chain passing
            // a nonzero depth defers the hook.
            if (__depth.IsZero)
            {
                this.OnInstanceConstructed();
            }
        }
    }
}

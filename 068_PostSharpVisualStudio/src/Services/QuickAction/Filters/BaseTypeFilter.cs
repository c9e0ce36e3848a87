/*
 * Describes a quick-action filter by a set of base type names plus an inherited flag. It gives the
 * filter value equality and a matching hash, so two filters with the same base result, flag and
 * names compare and hash alike whatever order the names were added in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Aggregatable]
    [Immutable]
    public class BaseTypeFilter : CachableQuickActionFilter
    {
        [Child]
        AdvisableHashSet<string> baseTypes;

        private readonly bool inherited;

        public override QuickActionFilterKind Kind => QuickActionFilterKind.BaseType;

        public ISet<string> BaseTypes => this.baseTypes;
        
        public bool Inherited => this.inherited;
        
        public override bool Equals(IQuickActionFilter other)
        {
            if (!base.Equals(other)) return false;

            var that = other as BaseTypeFilter;
            if (that == null) return false;

            if (this.Inherited != that.Inherited) return false;

            // SetEquals ignores order, so {A, B} matches {B, A}; the base comparison and the
            // Inherited flag are checked first and return early on a mismatch.
            return this.BaseTypes.SetEquals(that.BaseTypes);
        }

        protected override int CalculateHashCode()
        {
            var hashCode = 17;

            hashCode = hashCode * 23 + base.CalculateHashCode();
            hashCode = hashCode * 23 + this.Inherited.GetHashCode();

            // Names are summed into a separate value so the hash does not depend on enumeration
            // order, matching the order-free SetEquals in Equals; unchecked lets the sum wrap
            // instead of failing.
            var setHashCode = 0;
            foreach (var baseType in this.BaseTypes)
            {
                setHashCode = unchecked(setHashCode + baseType.GetHashCode());
            }
            hashCode = hashCode * 23 + setHashCode;

            return hashCode;
        }
    }
}

/*
 * Describes quick-action filters by a set of names: StringFilterBase owns the set and bases
 * equality and hashing on its contents, LocationNameFilter exposes that set as Names, and
 * BoundaryMemberFilter holds no names.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;
using System;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public abstract class StringFilterBase : CachableQuickActionFilter
    {
        [Child]
        protected AdvisableHashSet<string> strings { get; private set; }

        protected StringFilterBase()
        {
            this.strings = new AdvisableHashSet<string>();
        }

        public override bool Equals( IQuickActionFilter other )
        {
            // The base comparison runs first, so filters of another kind are rejected before the
            // sets are compared.
            if (!base.Equals( other ))
                return false;

            StringFilterBase that = other as StringFilterBase;

            if (that == null)
                return false;

            // SetEquals ignores order, matching the order-free sum in CalculateHashCode so equal
            // filters hash alike.
            return this.strings.SetEquals( that.strings );
        }

        protected override int CalculateHashCode()
        {
            // Seeds with 17, folds in the base hash with factor 23 and adds each name's hash, so the
            // order of the names does not change it.
            int code = 17;
            code = code * 23 + base.CalculateHashCode();

            foreach (var s in this.strings)
                code += s.GetHashCode();

            return code;
        }
    }

    [Immutable]
    public class LocationNameFilter : StringFilterBase
    {
        /// <summary>
        /// Names returns the same set, so names added through it change this filter's equality and
        /// hash code.
        /// </summary>
        public ISet<string> Names => this.strings;
        public override QuickActionFilterKind Kind => QuickActionFilterKind.LocationName;
    }

    [Immutable]
    public class BoundaryMemberFilter : CachableQuickActionFilter
    {
         public override QuickActionFilterKind Kind => QuickActionFilterKind.IsBoundaryMember;
    }
}

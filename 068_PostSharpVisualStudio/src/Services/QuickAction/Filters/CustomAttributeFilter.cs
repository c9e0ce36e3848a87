/*
 * Describes a quick-action filter by a set of custom attribute names plus Inherited, Multicast and
 * UseAspectReferences flags, with value equality and a matching hash. Equals and CalculateHashCode
 * both treat the names as an unordered set and fold in the base class result first.
 * GetTrimmedAttributeName turns a full attribute type name into a trimmed short form through
 * NameUtils.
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
    [Immutable]
    [Aggregatable]
    public class CustomAttributeFilter : CachableQuickActionFilter
    {
        [Child]
        private AdvisableHashSet<string> customAttributes;
        private readonly bool inherited;
        private readonly bool multicast;

        public bool UseAspectReferences { get; private set; }

        public ISet<string> CustomAttributes => this.customAttributes;

        public bool Inherited => this.inherited;

        public override QuickActionFilterKind Kind => QuickActionFilterKind.CustomAttribute;

        public bool Multicast => this.multicast;

        internal static string GetTrimmedAttributeName(string attributeName)
        {
            // The namespace part from the split is discarded; only the short name goes on to
            // TrimAttributeName.
            NameUtils.SplitFullTypeName(attributeName, out var _, out var shortName);
            shortName = NameUtils.TrimAttributeName(shortName);
            return shortName;
        }

        public override bool Equals(IQuickActionFilter other)
        {
            if (!base.Equals(other)) return false;

            var that = other as CustomAttributeFilter;
            if (that == null) return false;

            // Inherited, Multicast, UseAspectReferences and the attribute name set must all match.
            // Names are compared as sets, ignoring order.
            return this.Inherited == that.Inherited &&
                   this.Multicast == that.Multicast &&
                   this.UseAspectReferences == that.UseAspectReferences &&
                   this.CustomAttributes.SetEquals(that.CustomAttributes);
        }

        protected override int CalculateHashCode()
        {
            var hasCode = 17;

            // Starts from 17 and mixes in each value by multiplying by 23, so with a base hash of
            // 0 the first step gives 17 * 23 + 0 = 391.
            hasCode = hasCode * 23 + base.CalculateHashCode();
            hasCode = hasCode * 23 + this.Inherited.GetHashCode();
            hasCode = hasCode * 23 + this.Multicast.GetHashCode();
            hasCode = hasCode * 23 + this.UseAspectReferences.GetHashCode();

            // Names are added straight onto the running value, which keeps the result independent
            // of set order, as the set comparison in Equals requires.
            foreach (var customAttribute in this.CustomAttributes)
            {
                hasCode += customAttribute.GetHashCode();
            }

            return hasCode;
        }
    }
}

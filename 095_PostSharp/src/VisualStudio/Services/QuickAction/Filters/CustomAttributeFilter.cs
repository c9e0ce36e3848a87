/*
 * Describes a quick-action filter that matches by a set of custom attribute names, plus three
 * flags: Inherited, Multicast and UseAspectReferences. Equals and CalculateHashCode read the same
 * state, so equal filters produce equal hashes. Both consult the base class first, then this
 * type's fields. The set of names is compared and hashed without regard to order. A static helper
 * reduces a full attribute type name to its trimmed local name.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Diagnostics;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public partial class CustomAttributeFilter : CachableQuickActionFilter
    {
        
        /// <summary>
        /// CustomAttributes returns this same set, so adding names through it changes equality and
        /// hashing for this filter.
        /// </summary>
        [Child]
        private AdvisableHashSet<string> customAttributes { get; set; }

        public ISet<string> CustomAttributes
        {
            get { return this.customAttributes; }
        }

        private readonly bool inherited;

        public bool Inherited
        {
            get { return this.inherited; }
        }

        public bool UseAspectReferences { get; private set; }


        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.CustomAttribute; }
        }
        private readonly bool multicast;

        public bool Multicast
        {
            get { return this.multicast; }
        }

        /// <summary>
        /// The namespace part from SplitFullTypeName is discarded, and only the local name, after
        /// NameUtils.TrimAttributeName, is returned. Neither Equals nor CalculateHashCode calls
        /// this helper.
        /// </summary>
        internal static string GetTrimmedAttributeName( string attributeName )
        {
            string namespaceName, localName;

            NameUtils.SplitFullTypeName( attributeName, out namespaceName, out localName );

            localName = NameUtils.TrimAttributeName( localName );

            return localName;
        }

        public override bool Equals( IQuickActionFilter other )
        {
            if ( !base.Equals( other ) )
            {
                return false;
            }

            CustomAttributeFilter otherFilter = other as CustomAttributeFilter;

            if ( otherFilter == null )
            {
                return false;
            }

            // The three flags are compared one at a time, and the first mismatch returns false
            // before the set comparison, which costs more, is reached.
            if ( this.Inherited != otherFilter.Inherited )
            {
                return false;
            }

            if ( this.Multicast != otherFilter.Multicast )
            {
                return false;
            }

            if ( this.UseAspectReferences != otherFilter.UseAspectReferences )
            {
                return false;
            }


            // SetEquals ignores order and duplicates, so a filter built from a different sequence
            // of the same names still matches.
            if ( !this.CustomAttributes.SetEquals( otherFilter.CustomAttributes ) )
            {
                return false;
            }

            return true;
        }

        protected override int CalculateHashCode()
        {
            // The flags are chained with multiply-by-23 steps in a fixed order. Inherited and
            // Multicast therefore weigh differently, and swapping their values usually changes the
            // hash.
            int hashCode = 17;
            hashCode = hashCode * 23 + base.CalculateHashCode();
            hashCode = hashCode * 23 + this.Inherited.GetHashCode();
            hashCode = hashCode * 23 + this.Multicast.GetHashCode();
            hashCode = hashCode * 23 + this.UseAspectReferences.GetHashCode();

            // Each name's hash is simply added, so the total is the same in any iteration order.
            // This keeps the hash consistent with the order-free SetEquals.
            foreach ( string customAttribute in this.CustomAttributes )
            {
                hashCode += customAttribute.GetHashCode();
            }

            return hashCode;
        }
    }
}

/*
 * Describes a quick-action filter that matches by a set of base type names and an inherited flag.
 * Equality and hashing are overridden together so that equal filters hash alike. Both first defer
 * to the base class, then add this type's own state: the flag and the set of names. The set's
 * element order has no effect on either result.
 */
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Generic;


namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public partial class BaseTypeFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind
        {
            get { return QuickActionFilterKind.BaseType; }
        }

        /// <summary>
        /// BaseTypes returns this same instance, so names added through it change later Equals and
        /// hash results.
        /// </summary>
        [Child]
        private AdvisableHashSet<string> baseTypes { get; set; }

        public ISet<string> BaseTypes
        {
            get { return this.baseTypes; }
        }

        private readonly bool inherited;

        public bool Inherited
        {
            get { return this.inherited; }
        }

        public override bool Equals( IQuickActionFilter other )
        {
            // Checking the base state first lets a subclass rule on its own fields only once the
            // shared part already matches.
            if ( !base.Equals( other ) )
            {
                return false;
            }

            BaseTypeFilter otherFilter = other as BaseTypeFilter;

            if ( otherFilter == null )
            {
                return false;
            }

            if ( this.Inherited != otherFilter.Inherited )
            {
                return false;
            }

            // SetEquals ignores element order, so {"A","B"} equals {"B","A"}.
            if ( !this.BaseTypes.SetEquals( otherFilter.BaseTypes ) )
            {
                return false;
            }

            return true;
        }

        protected override int CalculateHashCode()
        {
            int hashCode = 17;
            hashCode = hashCode * 23 + base.CalculateHashCode();
            hashCode = hashCode * 23 + this.Inherited.GetHashCode();

            // Element hashes are summed rather than chained, so the result does not depend on
            // iteration order, which matches the order-insensitive SetEquals above.
            foreach ( string baseType in this.BaseTypes )
            {
                hashCode += baseType.GetHashCode();
            }

            return hashCode;
        }
    }
}

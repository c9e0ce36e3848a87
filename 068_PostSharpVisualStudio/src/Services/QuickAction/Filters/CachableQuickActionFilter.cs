/*
 * Base for quick-action filters whose equality and hash code depend on their Kind. Two filters are
 * equal when their kinds match, and subclasses can extend Equals and CalculateHashCode to add more
 * fields; the hash is computed once, on the first GetHashCode call, then cached.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.QuickAction.Matcher;
    using System;
    using System.Threading;

    [Immutable]
    public abstract class CachableQuickActionFilter : ICachableQuickActionFilter
    {
        [Reference] private Lazy<int> hashCode;

        public abstract QuickActionFilterKind Kind { get; }

        public virtual bool Equals( IQuickActionFilter other )
        {
            return other != null && this.Kind == other.Kind;
        }

        public override bool Equals( object obj )
        {
            if ( obj == null )
            {
                return false;
            }

            var other = obj as IQuickActionFilter;

            return other != null && this.Equals( other );
        }

        public override int GetHashCode()
        {
            return this.hashCode.Value;
        }

        protected virtual int CalculateHashCode()
        {
            return this.Kind.GetHashCode();
        }

        protected CachableQuickActionFilter()
        {
            // Lazy wraps the virtual call so it runs only at the first GetHashCode, after derived
            // constructors have finished; PublicationOnly lets racing threads each compute a value
            // but keeps only one.
            this.hashCode = new Lazy<int>( this.CalculateHashCode, LazyThreadSafetyMode.PublicationOnly );
        }
    }
}

/*
 * Base for quick-action filters whose equality and hash code depend only on Kind unless a subclass
 * overrides Equals and CalculateHashCode together. The hash is computed once, lazily, and cached.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    [Immutable]
    public abstract class CachableQuickActionFilter : ICachableQuickActionFilter
    {
        [Reference]
        private readonly Lazy<int> hashCode;

        protected CachableQuickActionFilter()
        {
            // Deferring the virtual call until the first GetHashCode lets subclass fields be set
            // before CalculateHashCode runs. PublicationOnly may compute the hash on several
            // threads at once but keeps a single result.
            this.hashCode = new Lazy<int>(this.CalculateHashCode, LazyThreadSafetyMode.PublicationOnly);
        }

        public abstract QuickActionFilterKind Kind { get; }

        public virtual bool Equals(IQuickActionFilter other)
            => other != null && this.Kind == other.Kind;

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (obj is IQuickActionFilter filter)
            {
                return Equals(filter);
            }
            return false;
        }

        public override int GetHashCode() => this.hashCode.Value;

        protected virtual int CalculateHashCode()
            => this.Kind.GetHashCode();
    }
}

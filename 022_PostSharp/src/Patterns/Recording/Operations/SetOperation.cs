using System;
using System.Collections;
using System.Diagnostics;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Represents a (potential) modification a <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DebuggerDisplay( "{Kind}, Item={NewItem}" )]
    [DebuggerNonUserCode]
    public abstract class SetOperation<T> : Operation, ISetOperation
    {
        private readonly AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvice;

        internal SetOperation( AdvisableHashSet<T> set, AdviceEnumerator<ISetDynamicAdvice<T>> nextAdvice )
        {
            this.Set = set;
            this.nextAdvice = nextAdvice;
        }

        public AdvisableHashSet<T> Set { get; private set; }

        internal ISetDynamicAdvice<T> Advice => this.nextAdvice.Current;

        internal AdviceEnumerator<ISetDynamicAdvice<T>> GetNextAdviceIterator()
        {
            return this.nextAdvice.GetNext();
        }

        /// <summary>
        /// Gets the new item being added, or <c>null</c> if the item is not being added.
        /// </summary>
        public virtual T NewItem => default(T);

        /// <summary>
        /// Gets the old item being removed, or <c>null</c> if the item is not being removed.
        /// </summary>
        public virtual T OldItem => default(T);

        /// <summary>
        /// Visits objects that are modified or read in this operation.
        /// </summary>
        /// <param name="action">Action being executed for every affected object.</param>
        public override void VisitAffectedObjects( Action<object> action )
        {
            action(this.Set);
        }

        ICollection ISetOperation.Set => this.Set;

        object ISetOperation.NewItem => this.NewItem;

        object ISetOperation.OldItem => this.OldItem;
    }
}

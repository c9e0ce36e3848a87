using System;
using System.Collections;
using System.Diagnostics;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Represents a (potential) modification a <see cref="AdvisableHashSet{T}"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DebuggerDisplay( "{Kind}, Item={NewItem}" )]
    [DebuggerNonUserCode]
    public abstract class HashSetOperation<T> : Operation, ISetOperation, IHashSetOperation
    {
        private readonly AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvice;

        internal HashSetOperation( AdvisableHashSet<T> set, AdviceEnumerator<IHashSetDynamicAdvice<T>> nextAdvice )
        {
            this.Set = set;
            this.nextAdvice = nextAdvice;
        }

        public AdvisableHashSet<T> Set { get; private set; }

        internal IHashSetDynamicAdvice<T> Advice => this.nextAdvice.Current;

        internal AdviceEnumerator<IHashSetDynamicAdvice<T>> GetNextAdviceIterator()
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

        ICollection IHashSetOperation.HashSet => this.Set;

        object IHashSetOperation.NewItem => this.NewItem;

        object IHashSetOperation.OldItem => this.OldItem;
    }
}

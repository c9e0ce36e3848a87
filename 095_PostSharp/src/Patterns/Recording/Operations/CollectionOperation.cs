/*
 * Shared base for operations on an AdvisableCollection. It stores the collection and the
 * advice-chain position captured when the change was recorded. Subclasses replay by calling the
 * advice at that position through Advice and passing GetNextAdviceIterator on, so replay resumes
 * at the same point of the chain. Index and item properties return -1 and default(T) unless a
 * subclass overrides them.
 */
using System;
using System.Collections;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    public abstract class CollectionOperation<T> : Operation, ICollectionOperation, IOperationDescriptor
    {
        readonly AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvise;


        internal CollectionOperation( AdvisableCollection<T> collection, AdviceEnumerator<ICollectionDynamicAdvice<T>> nextAdvise )
        {
            this.Collection = collection;
            this.nextAdvise = nextAdvise;
        }

        public AdvisableCollection<T> Collection
        {
            get; private set;
        }

        internal ICollectionDynamicAdvice<T> Advice
        {
            get
            {
                var enumerator = this.nextAdvise;
                return enumerator.Current;
            }
        }

        internal AdviceEnumerator<ICollectionDynamicAdvice<T>> GetNextAdviceIterator()
        {
            var enumerator = this.nextAdvise;
            return enumerator.GetNext();
        }

        /// <summary>
        /// -1 means the operation carries no new index; only subclasses with a position, such as
        /// the inserts, override it.
        /// </summary>
        public virtual int NewIndex => -1;

        public virtual int OldIndex => -1;

        public virtual T NewItem => default(T);

        public virtual T OldItem => default(T);

        /// <summary>
        /// Only the collection is reported as affected, whatever items changed.
        /// </summary>
        public override void VisitAffectedObjects( Action<object> action )
        {
            action( this.Collection );
        }

        ICollection ICollectionOperation.Collection => this.Collection;

        object ICollectionOperation.NewItem => this.NewItem;

        object ICollectionOperation.OldItem => this.OldItem;
    }
}

/*
 * Shared base for operations on an AdvisableDictionary. It stores the dictionary and the
 * advice-chain position captured when the change was recorded. Subclasses replay through Advice,
 * the advice at that position, and hand GetNextAdviceIterator on so the rest of the chain also
 * runs. Key and values return their type defaults unless a subclass overrides them. The explicit
 * IDictionaryOperation members expose them as object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Basis for all instances of <see cref="Operation"/> for which the object being changed is an <see cref="AdvisableDictionary{TKey,TValue}"/>.
    /// </summary>
    public abstract class DictionaryOperation<TKey, TValue> : Operation, IDictionaryOperation, IOperationDescriptor
    {
        readonly AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvise;


        internal DictionaryOperation( AdvisableDictionary<TKey, TValue> dictionary, AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> nextAdvise )
        {
            this.Dictionary = dictionary;
            this.nextAdvise = nextAdvise;
        }

        internal IDictionaryDynamicAdvice<TKey, TValue> Advice
        {
            get
            {
                var enumerator = this.nextAdvise;
                return enumerator.Current;
            }
        }

        internal AdviceEnumerator<IDictionaryDynamicAdvice<TKey, TValue>> GetNextAdviceIterator()
        {
            var enumerator = this.nextAdvise;
            return enumerator.GetNext();
        }

        public AdvisableDictionary<TKey, TValue> Dictionary { get; private set; }

        /// <summary>
        /// Operations with no single key, such as a clear, leave this at default(TKey).
        /// </summary>
        public virtual TKey Key => default(TKey);

        public virtual TValue NewValue => default(TValue);

        public virtual TValue OldValue => default(TValue);

        object IDictionaryOperation.Key => this.Key;

        object IDictionaryOperation.NewValue => this.NewValue;

        object IDictionaryOperation.OldValue => this.OldValue;

        IDictionary IDictionaryOperation.Dictionary => this.Dictionary;

        /// <summary>
        /// Only the dictionary is reported as affected, whichever key changed.
        /// </summary>
        public override void VisitAffectedObjects( Action<object> action )
        {
            action( this.Dictionary );
        }
    }
}

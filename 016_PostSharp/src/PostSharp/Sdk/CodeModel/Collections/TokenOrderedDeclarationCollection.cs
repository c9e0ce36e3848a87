/*
 * Picks the storage for a declaration collection from the subclass's RequiresEmitOrdering answer.
 * When it is true, the storage is an indexed collection holding one metadata-token index;
 * otherwise it is a plain list. GetByEmitOrder reads back through the same storage: in token-index
 * order in the first case and in list order in the second. It returns an empty sequence while no
 * storage has been created. The answer must not change for an instance, because GetByEmitOrder
 * casts on the assumption that the factory was chosen with the same answer.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Extensibility;

    /// <summary>
    /// Base for a collection whose indexes are enumerated according to the token.
    /// </summary>
    /// <typeparam name="T">The declaration type.</typeparam>
    public abstract class TokenOrderedDeclarationCollection<T> : ElementCollection<T>
        where T : MetadataDeclaration
    {
        /// <summary>
        /// Static fields exist once per closed generic type, so each T shares a single factory.
        /// </summary>
        private static readonly EmitOrderedCollectionFactory instance = new EmitOrderedCollectionFactory();

        protected abstract bool RequiresEmitOrdering { get; }


        internal TokenOrderedDeclarationCollection( Declaration parent, string role )
            : base( parent, role ) { }


        internal override ICollectionFactory<T> CreateCollectionFactory()
        {
            if ( this.RequiresEmitOrdering )
            {
                return instance;
            }
            else
            {
                return ListFactory<T>.Default;
            }
        }


        public IEnumerable<T> GetByEmitOrder()
        {
            if ( this.RequiresEmitOrdering )
            {
                // The cast is valid because CreateCollectionFactory returned the emit-ordered
                // factory under the same condition.
                EmitOrderedCollection index = (EmitOrderedCollection)this.LazyImplementation;
                if ( index == null )
                    return EmptyCollection<T>.GetInstance();
                else
                    return index.GetEmitOrderedValues();
            }
            else
            {
                IEnumerable<T> list = LazyImplementation;
                if ( list == null )
                    return EmptyCollection<T>.GetInstance();
                else
                    return list;
            }
        }


        internal class EmitOrderedCollection : IndexedCollection<T>
        {
            /// <summary>
            /// The public constructor passes only this factory, so the token index sits at position
            /// 0, which is where GetEmitOrderedValues reads.
            /// </summary>
            protected static readonly MetadataTokenIndexFactory<T> OrderIndex = new MetadataTokenIndexFactory<T>();

            public EmitOrderedCollection( int capacity )
                : base( new ICollectionFactory<T>[] { OrderIndex }, capacity ) { }

            /// <summary>
            /// Subclasses supply their own factory list, and whichever factory they put first
            /// decides the order that GetEmitOrderedValues returns.
            /// </summary>
            protected EmitOrderedCollection( ICollectionFactory<T>[] indexFactories, int capacity )
                : base( indexFactories, capacity ) { }

            public IEnumerable<T> GetEmitOrderedValues()
            {
                return this.GetOrderedValues( 0 );
            }
        }


        private class EmitOrderedCollectionFactory : IndexedCollectionFactory<T>
        {
            /// <summary>
            /// The requested capacity is forwarded unchanged to the new collection.
            /// </summary>
            protected override IndexedCollection<T> CreateCollection( int capacity )
            {
                return new EmitOrderedCollection( capacity );
            }
        }
    }
}

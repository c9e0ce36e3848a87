/*
 * Declaration collection stored as a plain list. CreateCollectionFactory supplies the default list
 * factory, so the lazily created implementation is a List<T> that the indexer reads by position.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    using System.Diagnostics.CodeAnalysis;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Extensibility;

    /// <summary>
    /// List collection of a declaration.
    /// </summary>
    /// <typeparam name="T">Type of declaration.</typeparam>
    public abstract class SimpleElementCollection<T> : ElementCollection<T> where T : Element
    {
        internal SimpleElementCollection( Declaration parent, string role ) : base( parent, role ) { }


        internal override ICollectionFactory<T> CreateCollectionFactory()
        {
            return ListFactory<T>.Default;
        }


        public T this[int index]
        {
            // This cast holds only because CreateCollectionFactory returns the list factory, and
            // changing that factory breaks the indexer.
            get { return ((System.Collections.Generic.List<T>)LazyImplementation)[index]; }
        }
    }
}

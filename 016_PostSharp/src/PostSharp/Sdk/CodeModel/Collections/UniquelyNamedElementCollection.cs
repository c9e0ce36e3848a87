namespace PostSharp.Sdk.CodeModel.Collections
{
    using System.Diagnostics.CodeAnalysis;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Extensibility;

    /// <summary>
    /// Collection of declarations that are indexed by name and are supposed to be unique by name.
    /// </summary>
    /// <typeparam name="T">Type of declaration.</typeparam>
    public abstract class UniquelyNamedElementCollection<T> : NamedElementCollection<T> where T : Element, INamed
    {
        internal static readonly UniqueNameIndexFactory<T> UniqueNameFactory = UniqueNameIndexFactory<T>.Instance;


        internal UniquelyNamedElementCollection( Element parent, string role ) : base( parent, role ) { }


        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            return UniqueNameFactory;
        }


        /// <summary>
        /// Gets an item by its name.
        /// </summary>
        /// <param name="name">Name of the element.</param>
        /// <returns>The element, or <b>null</b> if there is no such element.</returns>
        public T GetByName( string name )
        {
            IIndex<string, T> nameIndex = (IIndex<string, T>)this.Implementation;
            if ( nameIndex == null )
                return null;
            else
                return nameIndex.GetFirstValueByKey( name );
        }
        

        internal T FindByName( string name, bool boost )
        {
            IIndex<string, T> nameIndex = (IIndex<string, T>)this.Implementation;
            if ( nameIndex == null )
                return null;
            else
                return nameIndex.GetFirstValueByKey( name );
        }
    }
}

/*
 * Element collection whose name index allows several items per name, matched case-sensitively or
 * case-insensitively as fixed at construction. Lookups made before any storage exists return empty
 * results instead of failing.
 */
#pragma warning disable CS0436  

using System.Collections.Generic;


using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public abstract class NonUniquelyNamedElementCollection<T> : NamedElementCollection<T> where T : Element, INamed
    {

  
        private readonly ICollectionFactory<T> collectionFactory;

        internal NonUniquelyNamedElementCollection( Element parent, string role, bool caseInsensitive = false ) : base( parent, role )
        {
            // The choice is stored once in a readonly field and handed back each time the base
            // asks for a factory, so case handling stays fixed for the life of the collection.
            this.collectionFactory = caseInsensitive ? NonUniqueNameIndexFactory<T>.CaseInsensitive : NonUniqueNameIndexFactory<T>.CaseSensitive;
        }


        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            return collectionFactory;
        }


        public IEnumerable<T> GetByName( string name )
        {
            // Implementation stays null until the base creates storage, so an untouched collection
            // answers with the shared empty collection.
            if (Implementation == null)
                return EmptyCollection<T>.GetInstance();
            else
                return this.Implementation.GetValuesByKey( name );
        }

        public T GetOneByName(string name)
        {
            IIndex<string, T> impl = this.Implementation;
            if (impl == null)
                return null;
            
            impl.TryGetFirstValueByKey( name, out T declaration );

            return declaration;
        }

        
    }
}

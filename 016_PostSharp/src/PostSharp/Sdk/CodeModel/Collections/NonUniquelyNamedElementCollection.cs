using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Provides a methods allowing to access collections of named elements 
    /// which names are not guaranteed to be unique and are optionally case-insensitive. This class
    /// deals with elements which names are to be stored in the metadata stream.
    /// </summary>
    /// <typeparam name="T">Type of collection elements to be accessed.</typeparam>
    public abstract class NonUniquelyNamedElementCollection<T> : NamedElementCollection<T>
        where T : Element, INamed
    {
        private readonly ICollectionFactory<T> elementFactory;

        internal NonUniquelyNamedElementCollection(Element parent, string role, bool caseInsensitive = false)
            : base(parent, role)
        {
            // The comparison mode is fixed at construction. In case-insensitive mode, "Foo" and
            // "foo" share a key.
            this.elementFactory = caseInsensitive
                                      ? NonUniqueNameIndexFactory<T>.CaseInsensitive
                                      : NonUniqueNameIndexFactory<T>.CaseSensitive;
        }


        internal override ICollectionFactory<T> GetCollectionFactory()
        {
            return this.elementFactory;
        }

        /// <summary>
        /// Provides access to functionalities of non-unique indexes
        /// of named elements.
        /// </summary>
        /// <param name="name">Name of an element.</param>
        /// <returns>Enumerator of the elements named by name in the collection.</returns>
        public IEnumerable<T> GetByName(string name)
        {
            // Reading Implementation triggers lazy loading. A collection never allocated yields
            // the shared empty collection.
            if (this.Implementation == null)
                return EmptyCollection<T>.GetInstance();
            else
                return this.Implementation.GetValuesByKey(name);
        }

        public T GetOneByName(string name)
        {
            var implementation = this.Implementation;

            if (implementation == null)
                return null;

            T item;
            // The result flag is ignored, so a missing name returns the default, null. When
            // several items share the name, the index decides which one is first.
            implementation.TryGetFirstValueByKey(name, out item);
            return item;
        }

       
    }
}

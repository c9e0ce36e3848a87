using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Represents a collection of <see cref="Element" /> objects. There is an
    /// internal implementation of that interface for each group of child elements
    /// of a given element. The implementation is normally lazy: elements are
    /// read from the binary stream only when they are requested.
    /// </summary>
    public abstract partial class ElementCollection<T> : ElementCollection, IPreAllocatedCollection<T>, ICollection<T>, ICollection, IDisposable

        where T : Element
    {
        /// <summary>
        /// Called on every EnsureCapacity call. The factory it returns decides the concrete type of
        /// the internal collection.
        /// </summary>
        internal abstract ICollectionFactory<T> GetCollectionFactory();
        private ICollection<T> implementation;
        private Element owner;
        private readonly string role;
        private ElementCollectionState state;
        protected virtual bool IsLazyLoadingSupported => false;
        protected virtual void DoLazyLoading() { }

        protected internal ICollection<T> Implementation => this.GetLoadedItems();

        /// <summary>
        /// Gives the internal implementation of the collection, providing
        /// lazy loading, if it fits the context.
        /// </summary>
        internal ICollection<T> GetLoadedItems()
        {
            // Returns null when no item was ever added and no capacity was reserved. Callers treat
            // null as empty.
            this.PerformLazyLoading();
            return this.implementation;
        }

        internal ICollection<T> GetItems(bool doNoLazyLoading)
        {
            // When true, this returns the raw internal collection, possibly null, and never
            // triggers DoLazyLoading.
            if (doNoLazyLoading) return implementation;
            return this.GetLoadedItems();
        }

        internal void BeginImport(int capacity)
        {
            EnsureCapacity(capacity);
            // Adds made during the import then skip DoLazyLoading, because PerformLazyLoading does
            // nothing in this state.
            this.state = ElementCollectionState.PostponeLazyLoading;
        }

        public void EndImport()
        {
            this.state = ElementCollectionState.PostponeLazyLoading;
        }

        /// <summary>
        /// Initializes a new instance of the ElementCollection class.
        /// </summary>
        internal ElementCollection(Element parent, string role)
        {
            this.owner = parent;
            this.role = role;

            // Collections that don't support lazy loading keep the default state set by the
            // runtime.
            if (this.IsLazyLoadingSupported)
                this.state = ElementCollectionState.WaitForLazyLoading;
        }

        /// <summary>
        /// Ensures that the collection has a minimum capacity. That is,
        /// the internal collection is created with the given initial size and
        /// is not shrinked when items are removed.
        /// </summary>
        /// <param name="capacity">Internal collection capacity.</param>
        public void EnsureCapacity(int capacity)
        {
            // Zero allocates nothing, so the collection stays null and reads as empty.
            if (capacity == 0) return;

            if (implementation == null)
            {
                implementation = this.GetCollectionFactory().CreateCollection(capacity);
            }
            else
            {
                this.GetCollectionFactory().EnsureCapacity(implementation, capacity);
            }
        }

        /// <summary>
        /// Method invoked when an item is added to the collection, before it is effectively added.
        /// </summary>
        protected virtual void OnItemAdding(T item, bool moving)
        {
            // After Dispose the owner is null, so items added then get no parent.
            if (owner != null)
                item.SetParent(owner, this, role, moving);
        }

        protected void OnItemRemoved(T item, bool moving)
        {
            item.ClearParent(moving);
        }

        /// <summary>
        /// Adds an item to the collection.
        /// </summary>
        /// <param name="item">New item.</param>
        public void Add(T item)
        {
            this.Add(item, false);
        }

        private void Add(T item, bool moving)
        {
            // Stored items are loaded before the new item is appended, so it joins them rather
            // than preceding the load.
            this.PerformLazyLoading();

            // Ensure that the implementation collection is not null.
            if (implementation == null)
                EnsureCapacity(capacity: 4);

            // The parent is set before insertion. If SetParent throws, the item is not added.
            this.OnItemAdding(item, moving);
            this.implementation.Add(item);
        }

        internal override void InternalAdd(Element item, bool moving)
        {
            // Throws InvalidCastException when the element is not a T.
            this.Add((T) item, moving);
        }

        /// <summary>
        /// Adds a range of items in the collection.
        /// </summary>
        public void AddRange(ICollection<T> items)
        {
            this.PerformLazyLoading();

            // Add all items.
            if (items.Count > 0)
            {
                // Presizing applies only to a collection not yet created. For example, adding 10
                // items to an empty collection allocates capacity 10 instead of 4. An existing
                // collection grows through Add.
                if (implementation == null)
                    EnsureCapacity(items.Count);

                foreach (T item in items)
                    this.Add(item);
            }
        }

        public void AddRangeClonedTranslated(ICollection<T> items, ModuleDeclaration targetModule)
        {
            this.PerformLazyLoading();

            if (items.Count > 0)
            {
                if (implementation == null)
                    EnsureCapacity(items.Count);

                // Each item must implement ICloneableModuleElement. Otherwise the cast fails
                // partway through, and the items already cloned stay added.
                foreach (ICloneableModuleElement item in items)
                    this.Add((T) (object) item.Clone(targetModule));
            }
        }

        public void AddRangeCloned(ICollection<T> items)
        {
            this.PerformLazyLoading();

            if (items.Count > 0)
            {
                if (implementation == null)
                    EnsureCapacity(items.Count);

                // Each item must implement ICloneable. A failing cast leaves the earlier clones in
                // the collection.
                foreach (ICloneable item in items)
                    this.Add((T) item.Clone());
            }
        }

        public void Clear()
        {
            this.PerformLazyLoading();

            // Clear collection.
            if (implementation != null)
            {
                // The items are copied first because the internal collection cannot be enumerated
                // while it is cleared. Parents are cleared only after the collection is empty.
                List<T> removedItems = new List<T>(implementation.Count);
                removedItems.AddRange(implementation);
                implementation.Clear();
                foreach (T removedItem in removedItems)
                    this.OnItemRemoved(removedItem, false);
            }
        }

        public bool Contains(T item)
        {
            this.PerformLazyLoading();

            if (implementation == null)
                return false;
            else
                return implementation.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this.PerformLazyLoading();

            if (implementation == null)
                return;
            implementation.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get
            {
                this.PerformLazyLoading();

                if (implementation != null)
                    return implementation.Count;
                else
                    return 0;
            }
        }



        public virtual bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public bool Remove(T item)
        {
            this.PerformLazyLoading();

            if (implementation == null)
                return false;
            else
                return this.Remove(item, false);
        }

        private bool Remove(T item, bool moving)
        {
            // The containment check ensures the parent is cleared only for items actually present.
            if (implementation.Contains(item))
            {
                implementation.Remove(item);
                this.OnItemRemoved(item, moving);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Unlike the public Remove, this path performs no lazy loading.
        /// </summary>
        internal override void InternalRemove(Element item, bool moving)
        {
            this.Remove((T) item, moving);
        }


        public IEnumerator<T> GetEnumerator()
        {
            this.PerformLazyLoading();

            if (implementation == null)
                return EmptyEnumerator<T>.GetInstance();
            else
                return implementation.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public Element Owner
        {
            get
            {
                return this.owner;
            }
        }

        public string Role
        {
            get
            {
                return role;
            }
        }

        void ICollection.CopyTo(Array array, int arrayIndex)
        {
            // The array must be a T[], otherwise this throws InvalidCastException.
            this.CopyTo((T[])array, arrayIndex);
        }

        bool ICollection.IsSynchronized
        {
            get
            {
                return false;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                return this;
            }
        }



        public bool IsDisposed
        {
            get
            {
                // Dispose clears the owner, so a null owner marks the collection as disposed.
                return (this.owner == null);
            }
        }

        private void PerformLazyLoading()
        {
            // This method only ever sets PostponeLazyLoading, either when the owner is not
            // deeply loaded or once DoLazyLoading has been started, so loading runs only once.
            if (this.state != ElementCollectionState.PostponeLazyLoading)
            {
                // Do lazy loading only if the parent element is deeply loaded.
                if (this.Owner.IsDeeplyLoaded())
                {
                    this.state = ElementCollectionState.PostponeLazyLoading;
                    this.DoLazyLoading();
                }
                else
                    this.state = ElementCollectionState.PostponeLazyLoading;
            }
        }

        internal ElementCollectionState GetLoadState()
        {
            return this.state;
        }

        /// <summary>
        /// This skips PerformLazyLoading, so it never triggers DoLazyLoading.
        /// </summary>
        internal void AddWithoutLoading(T item)
        {
            // Ensure that the implementation collection is not null.
            if (implementation == null)
                EnsureCapacity(capacity: 4);

            this.OnItemAdding(item, false);
            this.implementation.Add(item);
        }

        public void Dispose()
        {
            // A second call does nothing because the owner is already null.
            if (this.owner != null)
            {

                // The internal collection is disposed only if it implements IDisposable. The items
                // keep their parent.
                IDisposable disposableItems = this.implementation as IDisposable;

                if (disposableItems != null)
                    disposableItems.Dispose();
                this.implementation = null;
                this.owner = null;
            }

        }

        public T[] ToArray   ()
        {
            PerformLazyLoading();
            var size = Count;
            // An empty collection returns the shared empty array instead of allocating one.
            if (size <= 0) return EmptyArray<T>.GetInstance();

            var array = new T[size];
            int i = 0;
            // This relies on the internal collection holding exactly Count items.
            foreach (var item in implementation)
            {
                array[i++] = item;
            }

            return array;
        }


        public void ClearCache()
        {
            // Enumeration triggers lazy loading, so unloaded items are loaded before their caches
            // are cleared.
            foreach (var element in this)
            {
                element.ClearCache();
            }
        }
    }
}

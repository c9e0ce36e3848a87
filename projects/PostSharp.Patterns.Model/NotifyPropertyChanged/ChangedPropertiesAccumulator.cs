/*
 * Collects pending property changes in insertion order and drops duplicates. Each change lives in
 * two places: a linked list that keeps the order, and a hash set that rejects a descriptor equal
 * to one already stored. The two must stay in step, so every removal goes through Remove. Callers
 * walk the list with GetNodeEnumerator, and Compact removes the nodes whose Controller is null
 * while it walks the list.
 */
namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    /// <summary>
    /// The property changes waiting to be raised, in the order they were stored, each (object, path) once. Objects
    /// are held weakly; <see cref="Compact"/> drops the changes of collected objects.
    /// </summary>
    internal sealed class ChangedPropertiesAccumulator
    {
        /// <summary>
        /// Order of the pending changes; the Value of each node still in the list is also in
        /// storedChanges.
        /// </summary>
        private readonly RecursionFriendlyLinkedList<WeakPropertyChangeDescriptorBase> changes =
            new RecursionFriendlyLinkedList<WeakPropertyChangeDescriptorBase>();

        /// <summary>
        /// Used only to detect duplicates, using the descriptors' own equality.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<WeakPropertyChangeDescriptorBase> storedChanges =
            new System.Collections.Generic.HashSet<WeakPropertyChangeDescriptorBase>();

        public bool IsEmpty => this.changes.Count == 0;

        public void AddProperty( INotifyPropertyChangedController controller, PropertyPath propertyPath, bool isChildProperty,
                                 bool tailChangedToNotInstrumented )
        {
            WeakPropertyChangeDescriptorBase descriptor = isChildProperty
                ? new WeakChildPropertyChangeDescriptor( controller, propertyPath, tailChangedToNotInstrumented )
                : (WeakPropertyChangeDescriptorBase) new WeakPropertyChangeDescriptor( controller, propertyPath );

            // HashSet.Add returns false for a descriptor equal to one already stored, so adding
            // the same change twice keeps a single node at its first position.
            if ( this.storedChanges.Add( descriptor ) )
            {
                this.changes.Add( descriptor );
            }
        }

        public RecursionFriendlyLinkedList<WeakPropertyChangeDescriptorBase>.NodeEnumerator GetNodeEnumerator() => this.changes.GetEnumerator();

        public void Remove( RecursionFriendlyLinkedListNode<WeakPropertyChangeDescriptorBase> node )
        {
            // An already removed node is skipped. Otherwise its Remove call on the set could drop
            // the entry of an equal descriptor that was added after the first removal.
            if ( node.Removed )
            {
                return;
            }

            this.changes.Remove( node );
            this.storedChanges.Remove( node.Value );
        }

        /// <summary>
        /// Removes the changes of objects that have been collected.
        /// </summary>
        public void Compact()
        {
            var enumerator = this.changes.GetEnumerator();
            while ( enumerator.MoveNext() )
            {
                if ( enumerator.Current.Value.Controller == null )
                {
                    // Going through Remove, not the list directly, keeps the hash set in step with
                    // the list.
                    this.Remove( enumerator.Current );
                }
            }
        }
    }
}

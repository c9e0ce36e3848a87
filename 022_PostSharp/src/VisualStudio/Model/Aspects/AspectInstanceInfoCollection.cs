/*
 * Holds aspect instances keyed by their Id, so each can be looked up by id, merged in from another
 * collection and reordered.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectInstanceInfo>))]
    public class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
    {
        /// <summary>
        /// Adds each instance in turn; a duplicate Id makes Add throw, keeping instances added
        /// before it.
        /// </summary>
        public void AddRange(AspectInstanceInfoCollection instances)
        {
            foreach ( AspectInstanceInfo instance in instances )
            {
                this.Add( instance );
            }
        }

        /// <summary>
        /// Reorders only the backing list, so id lookups stay valid.
        /// </summary>
        public void Sort(IComparer<AspectInstanceInfo> comparer)
        {
            ((List<AspectInstanceInfo>) this.Items).Sort(comparer);
        }

        protected override string GetKeyForItem( AspectInstanceInfo item )
        {
            return item.Id;
        }

        public AspectInstanceInfo GetItem( string id )
        {
            // The lookup dictionary is null while the collection is empty.
            if ( this.Dictionary == null )
            {
                return null;
            }

            AspectInstanceInfo instanceInfo;
            // A missing id leaves instanceInfo null.
            this.Dictionary.TryGetValue( id, out instanceInfo );
            return instanceInfo;

        }
    }
}

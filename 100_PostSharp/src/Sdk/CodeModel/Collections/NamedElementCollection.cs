/*
 * Base for element collections whose implementation is a string-keyed IIndex over the items'
 * names.
 */
using System.Collections.Generic;

using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public abstract class NamedElementCollection<T> : ElementCollection<T> 
        where T : Element, INamed
    {
  
        internal NamedElementCollection( Element parent, string role ) : base( parent, role )
        {
        }

        protected IIndex<string, T> Implementation
        {
            get { return (IIndex<string, T>) base.Implementation;   }
        }

        /// <summary>
        /// The index still files the item under its old key, so it has to be removed under oldName
        /// before Add files it under its current name.
        /// </summary>
        internal void OnItemNameChanged( T item, string oldName )
        {
            this.Implementation.Remove( item, oldName );
            this.Implementation.Add( item );

        }
    }
}

/*
 * Holds one object's parent and relationship under a lock on itself and, after each change, raises
 * ParentChanged and then AncestorChanged with the instance as sender. Attach succeeds only on a
 * free slot or for the same attacher again; Detach succeeds only while a parent is set.
 */
using System;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The parent of an attachable object (what the model library's aggregatable aspects keep once woven): set by the
    /// first attachment, cleared by the detachment.
    /// </summary>
    internal sealed class AttachableState
    {
        public object Parent { get; private set; }

        public RelationshipKind Relationship { get; private set; }

        public event EventHandler ParentChanged;

        public event EventHandler<AncestorChangedEventArgs> AncestorChanged;

        public bool Attach( object instance, RelationshipInfo relationshipInfo, IAttacher attacher )
        {
            lock ( this )
            {
                if ( this.Parent != null )
                {
                    // A repeat attach by the current parent returns true without raising events;
                    // any other attacher gets false and the parent stays.
                    return ReferenceEquals( this.Parent, attacher );
                }

                this.Parent = attacher;
                this.Relationship = relationshipInfo.Relationship;
            }

            // Events are raised after the lock is released, so handlers that read or change this
            // state don't run inside it.
            this.OnParentChanged( instance );

            return true;
        }

        public bool Detach( object instance )
        {
            lock ( this )
            {
                if ( this.Parent == null )
                {
                    return false;
                }

                this.Parent = null;
                this.Relationship = RelationshipKind.None;
            }

            this.OnParentChanged( instance );

            return true;
        }

        private void OnParentChanged( object instance )
        {
            this.ParentChanged?.Invoke( instance, EventArgs.Empty );
            this.AncestorChanged?.Invoke( instance, new AncestorChangedEventArgs( instance ) );
        }
    }
}

/*
 * Gives the package and its nested ErrorMessageBoxHandler the IAggregatable and IAttachable
 * members by forwarding parent, relationship and events to one AttachableState each. The package
 * also gets the IThreadAware members by storing the controller it is handed. The package reports
 * the error message box handler as its single child when that handler is set; the handler reports
 * none. Attaching or detaching one of them does not attach or detach the other: each keeps its own
 * state.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// What the package's aspects introduce into it once woven (the weaver does not run on this build): the members of
    /// <see cref="IAttachable"/>, whose child is the error message box handler (<c>[Child]</c>), and of
    /// <see cref="IThreadAware"/> (<c>[Synchronized]</c>, whose controller the threading library does not build: the
    /// package runs under the controller of its parent, if any).
    /// </summary>
    public sealed partial class PostSharpPackage
    {
        private readonly AttachableState attachable = new AttachableState();

        /// <summary>
        /// Null until OnParentControllerChanged is called; ConcurrencyController returns whatever
        /// was last stored, null included.
        /// </summary>
        private IConcurrencyController parentController;

        object IAggregatable.Parent => this.attachable.Parent;

        RelationshipKind IAggregatable.ParentRelationship => this.attachable.Relationship;

        event EventHandler IAggregatable.ParentChanged
        {
            add => this.attachable.ParentChanged += value;
            remove => this.attachable.ParentChanged -= value;
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            add => this.attachable.AncestorChanged += value;
            remove => this.attachable.AncestorChanged -= value;
        }

        bool IAggregatable.VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state )
        {
            var child = this.errorMessageBoxHandler2;

            // A null child means nothing to visit and counts as a completed visit; otherwise the
            // visitor's result is returned as is.
            return child == null || visitor( child, new ChildInfo( nameof(this.errorMessageBoxHandler), typeof(ErrorMessageBoxHandler), new RelationshipInfo( RelationshipKind.Default ) ), state );
        }

        /// <summary>
        /// Passes this package as the sender of the change events; attacherState is not used.
        /// </summary>
        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState ) => this.attachable.Attach( this, relationshipInfo, attacher );

        bool IAttachable.DetachFromParent() => this.attachable.Detach( this );

        void IAttachable.OnDeserialization( object caller )
        {
        }

        IConcurrencyController IThreadAware.ConcurrencyController => this.parentController;

        /// <summary>
        /// Only stores the new controller; no handlers or children are told of the change.
        /// </summary>
        void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController ) => this.parentController = parentController;

        private sealed partial class ErrorMessageBoxHandler
        {
            private readonly AttachableState attachable = new AttachableState();

            object IAggregatable.Parent => this.attachable.Parent;

            RelationshipKind IAggregatable.ParentRelationship => this.attachable.Relationship;

            event EventHandler IAggregatable.ParentChanged
            {
                add => this.attachable.ParentChanged += value;
                remove => this.attachable.ParentChanged -= value;
            }

            event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
            {
                add => this.attachable.AncestorChanged += value;
                remove => this.attachable.AncestorChanged -= value;
            }

            /// <summary>
            /// Returns true without calling the visitor, as the handler has no children to report.
            /// </summary>
            bool IAggregatable.VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state ) => true;

            bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState ) => this.attachable.Attach( this, relationshipInfo, attacher );

            bool IAttachable.DetachFromParent() => this.attachable.Detach( this );

            void IAttachable.OnDeserialization( object caller )
            {
            }
        }
    }
}

/*
 * Groups recorded operations into one unit that is undone and redone as a whole. AddOperation
 * claims each child and tries to fold it into an earlier child. Undo runs the children last to
 * first, and Redo runs them first to last, so each child is replayed against the state it was
 * recorded on. An optional descriptor overrides both the descriptor and the kind this composite
 * reports.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// An operation composed of smaller operations.
    /// </summary>
    public sealed class CompositeOperation : Operation
    {
        /// <summary>
        /// Set through SetOperationDescriptor. While it is null, the base descriptor and the
        /// Composite kind are reported.
        /// </summary>
        IOperationDescriptor operationDescriptor;


        readonly List<Operation> subOperations;

        public override IOperationDescriptor OperationDescriptor => this.operationDescriptor ?? base.OperationDescriptor;

        internal void SetOperationDescriptor( IOperationDescriptor operationDescriptor )
        {
            this.operationDescriptor = operationDescriptor;
        }

        internal CompositeOperation( PausedOperationCookie pausedOperation, bool isTopLevel )
        {
            this.subOperations = new List<Operation>();
            this.PausedOperation = pausedOperation;
            this.IsTopLevel = isTopLevel;
        }

        internal PausedOperationCookie PausedOperation { get; private set; }

        internal bool IsTopLevel { get; private set; }

        internal void AddOperation( Operation change )
        {
            // Adding a child again to the same composite is allowed; a child owned by a different
            // composite is rejected.
            if ( change.Parent != null && change.Parent != this )
            {
                throw new InvalidOperationException( "The operation has already been added to a parent." );
            }

            change.Parent = this;

            // The scan runs backward from the newest child. For example, with children [A, B] and
            // a new C: if B reports Commutative and A reports Mergeable, C is merged into A and
            // not appended.
            for ( var i = this.subOperations.Count - 1 ; i >= 0 ; i-- )
            {
                Operation existingChange = this.subOperations[i];

                var status = existingChange.GetMergeStatus( change );

                if ( status == MergeStatus.Mergeable )
                {
                    // The merged change keeps this composite as its Parent even though it is not
                    // stored in the list.
                    existingChange.Merge( change );
                    return;
                }

                // A None result ends the scan and the change is appended; any other non-mergeable
                // status lets the scan continue to older children.
                if ( status == MergeStatus.None )
                {
                    break;
                }
            }

            this.subOperations.Add( change );
        }

        internal int OperationCount => this.subOperations.Count;

        protected internal override void Undo( ReplayContext context )
        {
            for ( var i = this.subOperations.Count - 1 ; i >= 0 ; i-- )
            {
                this.subOperations[i].Undo( context );
            }
        }

        protected internal override void Redo( ReplayContext context )
        {
            foreach ( Operation operation in this.subOperations )
            {
                operation.Redo( context );
            }
        }

        public override void VisitAffectedObjects( Action<object> action )
        {
            foreach ( Operation operation in this.subOperations )
            {
                operation.VisitAffectedObjects( action );
            }
        }

        public override OperationKind OperationKind =>
            this.operationDescriptor != null
                ? this.operationDescriptor.OperationKind
                : OperationKind.Composite;

        internal void Clear()
        {
            this.subOperations.Clear();
        }
    }
}

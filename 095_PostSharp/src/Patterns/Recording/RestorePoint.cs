/*
 * Marks a named position in a recorder's history. Its Undo, Redo and VisitAffectedObjects bodies
 * are empty, so replaying across it changes no state. Remove asks the owning recorder to drop this
 * marker and returns that recorder's result.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Marker recorded by <see cref="Recorder.SetRestorePoint"/>.
    /// </summary>
    public sealed class RestorePoint : Operation
    {
        /// <summary>
        /// The owning recorder, kept so Remove can call back into it.
        /// </summary>
        readonly Recorder recorder;

        public string RestorePointName
        {
            get;
            private set;
        }

        protected internal override void Undo(ReplayContext context)
        {
        }

        protected internal override void Redo(ReplayContext context)
        {
        }

        public override void VisitAffectedObjects(Action<object> action)
        {
        }

        public override OperationKind OperationKind { get { return OperationKind.RestorePoint; } }

        internal RestorePoint(Recorder recorder, string name)
        {
            this.recorder = recorder;
            this.RestorePointName = name;
        }

        /// <summary>
        /// Removes the restore point.
        /// </summary>
        public bool Remove()
        {
            return this.recorder.RemoveRestorePoint( this );
        }
    }
}

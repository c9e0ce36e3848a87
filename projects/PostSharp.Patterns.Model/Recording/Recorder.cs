using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Records the changes made to the recordable objects attached to it as <see cref="Operation"/>s, and undoes and
    /// redoes them. Changes made inside a <see cref="RecordingScope"/> form one <see cref="CompositeOperation"/>.
    /// A recorder is not thread-safe.
    /// </summary>
    public class Recorder : INotifyPropertyChanged
    {
        private readonly List<Operation> undoOperations = new List<Operation>();
        private readonly List<Operation> redoOperations = new List<Operation>();
        private CompositeOperation currentOperation;
        private bool isReplaying;

        /// <summary>
        /// Initializes a new <see cref="Recorder"/>.
        /// </summary>
        public Recorder()
        {
            this.UndoOperations = new ReadOnlyCollection<Operation>( this.undoOperations );
            this.RedoOperations = new ReadOnlyCollection<Operation>( this.redoOperations );
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the operations that can be undone, the oldest first.
        /// </summary>
        public ReadOnlyCollection<Operation> UndoOperations { get; }

        /// <summary>
        /// Gets the operations that can be redone, the oldest first (the next one to redo is the last).
        /// </summary>
        public ReadOnlyCollection<Operation> RedoOperations { get; }

        /// <summary>
        /// Gets a value indicating whether there is an operation to undo.
        /// </summary>
        public bool CanUndo => this.currentOperation == null && FindLast( this.undoOperations ) >= 0;

        /// <summary>
        /// Gets a value indicating whether there is an operation to redo.
        /// </summary>
        public bool CanRedo => this.currentOperation == null && FindLast( this.redoOperations ) >= 0;

        /// <summary>
        /// Gets a value indicating whether the recorder is undoing or redoing an operation.
        /// </summary>
        public bool IsReplaying => this.isReplaying;

        private static int FindLast( List<Operation> operations )
        {
            for ( var i = operations.Count - 1; i >= 0; i-- )
            {
                if ( operations[i].OperationKind != OperationKind.RestorePoint )
                {
                    return i;
                }
            }

            return -1;
        }

        #region Scopes

        /// <summary>
        /// Opens a scope: the changes recorded until the scope is disposed form one operation. A scope opened inside
        /// another one adds its operation to the outer one.
        /// </summary>
        public RecordingScope OpenScope( RecordingScopeOption option = RecordingScopeOption.Default )
        {
            this.CheckNotReplaying();

            CompositeOperation operation;
            if ( this.currentOperation == null )
            {
                operation = new CompositeOperation( default, true );
            }
            else
            {
                operation = new CompositeOperation( new PausedOperationCookie( this, this.currentOperation ), false );
            }

            this.currentOperation = operation;
            return new RecordingScope( this, operation, option );
        }

        /// <summary>
        /// Opens a scope named <paramref name="name"/> (see <see cref="OpenScope(RecordingScopeOption)"/>).
        /// </summary>
        public RecordingScope OpenScope( string name, RecordingScopeOption option = RecordingScopeOption.Default )
        {
            var scope = this.OpenScope( option );
            scope.OperationDescriptor = new NamedOperationDescriptor( name );
            return scope;
        }

        internal ImplicitRecordingScope StartImplicitScope()
        {
            if ( this.currentOperation != null || this.isReplaying )
            {
                return default;
            }

            return new ImplicitRecordingScope( this.OpenScope() );
        }

        internal void CloseScope( RecordingScope scope, bool rollback )
        {
            var operation = scope.Operation;
            if ( operation != this.currentOperation )
            {
                throw new InvalidOperationException( "Recording scopes must be closed in the reverse order of their opening." );
            }

            if ( operation.IsTopLevel )
            {
                this.currentOperation = null;
            }
            else
            {
                operation.PausedOperation.Dispose();
            }

            if ( rollback )
            {
                this.Replay( operation, ReplayKind.Undo );
            }
            else if ( operation.OperationCount > 0 )
            {
                if ( operation.IsTopLevel )
                {
                    this.undoOperations.Add( operation );
                    this.redoOperations.Clear();
                }
                else
                {
                    this.currentOperation.AddOperation( operation );
                }
            }

            this.OnStateChanged();
        }

        internal void ResumeOperation( CompositeOperation operation )
        {
            this.currentOperation = operation;
        }

        /// <summary>
        /// Adds an operation to the open scope, or records it as an operation of its own when no scope is open.
        /// Nothing is recorded while the recorder undoes or redoes.
        /// </summary>
        internal void AddToCurrentOperation( Operation operation )
        {
            if ( this.isReplaying )
            {
                return;
            }

            if ( this.currentOperation != null )
            {
                this.currentOperation.AddOperation( operation );
                return;
            }

            using ( var scope = this.StartImplicitScope() )
            {
                this.currentOperation.AddOperation( operation );
                if ( scope.RequiresOperationDescriptor )
                {
                    scope.SetOperationDescriptor( operation );
                }
            }
        }

        #endregion

        #region Undo and redo

        /// <summary>
        /// Undoes the last recorded operation.
        /// </summary>
        public void Undo()
        {
            this.CheckCanReplay();

            var index = FindLast( this.undoOperations );
            if ( index < 0 )
            {
                throw new InvalidOperationException( "There is no operation to undo." );
            }

            this.UndoTo( this.undoOperations[index] );
        }

        /// <summary>
        /// Redoes the last undone operation.
        /// </summary>
        public void Redo()
        {
            this.CheckCanReplay();

            var index = FindLast( this.redoOperations );
            if ( index < 0 )
            {
                throw new InvalidOperationException( "There is no operation to redo." );
            }

            this.RedoTo( this.redoOperations[index] );
        }

        /// <summary>
        /// Undoes the operations recorded after <paramref name="operation"/>, and <paramref name="operation"/> itself.
        /// </summary>
        public void UndoTo( Operation operation )
        {
            this.CheckCanReplay();

            var index = this.undoOperations.LastIndexOf( operation );
            if ( index < 0 )
            {
                throw new ArgumentException( "The operation is not in the list of operations to undo.", nameof(operation) );
            }

            for ( var i = this.undoOperations.Count - 1; i >= index; i-- )
            {
                var current = this.undoOperations[i];
                this.undoOperations.RemoveAt( i );
                this.Replay( current, ReplayKind.Undo );
                this.redoOperations.Add( current );
            }

            this.OnStateChanged();
        }

        /// <summary>
        /// Redoes the undone operations up to <paramref name="operation"/>, included.
        /// </summary>
        public void RedoTo( Operation operation )
        {
            this.CheckCanReplay();

            var index = this.redoOperations.LastIndexOf( operation );
            if ( index < 0 )
            {
                throw new ArgumentException( "The operation is not in the list of operations to redo.", nameof(operation) );
            }

            for ( var i = this.redoOperations.Count - 1; i >= index; i-- )
            {
                var current = this.redoOperations[i];
                this.redoOperations.RemoveAt( i );
                this.Replay( current, ReplayKind.Redo );
                this.undoOperations.Add( current );
            }

            this.OnStateChanged();
        }

        private void Replay( Operation operation, ReplayKind kind )
        {
            var context = new ReplayContext();
            var callbacks = new List<IRecordableCallback>();
            operation.VisitAffectedObjects( o =>
            {
                var callback = o.QueryInterface<IRecordableCallback>();
                if ( callback != null && !callbacks.Contains( callback ) )
                {
                    callbacks.Add( callback );
                }
            } );

            foreach ( var callback in callbacks )
            {
                callback.OnReplaying( kind, context );
            }

            this.isReplaying = true;
            try
            {
                if ( kind == ReplayKind.Undo )
                {
                    operation.Undo( context );
                }
                else
                {
                    operation.Redo( context );
                }

                context.Success = true;
            }
            finally
            {
                this.isReplaying = false;

                foreach ( var callback in callbacks )
                {
                    callback.OnReplayed( kind, context );
                }
            }
        }

        private void CheckNotReplaying()
        {
            if ( this.isReplaying )
            {
                throw new InvalidOperationException( "Cannot record while the recorder undoes or redoes an operation." );
            }
        }

        private void CheckCanReplay()
        {
            this.CheckNotReplaying();

            if ( this.currentOperation != null )
            {
                throw new InvalidOperationException( "Cannot undo or redo while a recording scope is open." );
            }
        }

        #endregion

        #region Restore points

        /// <summary>
        /// Adds a named restore point after the last recorded operation; <see cref="UndoTo"/> can go back to it.
        /// </summary>
        public RestorePoint AddRestorePoint( string name )
        {
            this.CheckCanReplay();

            var restorePoint = new RestorePoint( this, name );
            this.undoOperations.Add( restorePoint );
            this.OnStateChanged();
            return restorePoint;
        }

        internal bool RemoveRestorePoint( RestorePoint restorePoint )
        {
            if ( this.undoOperations.Remove( restorePoint ) || this.redoOperations.Remove( restorePoint ) )
            {
                this.OnStateChanged();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears the operations to undo and to redo.
        /// </summary>
        public void Clear()
        {
            this.CheckCanReplay();
            this.undoOperations.Clear();
            this.redoOperations.Clear();
            this.OnStateChanged();
        }

        #endregion

        #region Attach and detach

        /// <summary>
        /// Attaches a recordable object to the recorder, which then records its changes. With
        /// <paramref name="propagateToItems"/>, the recordable children of the object are attached too.
        /// </summary>
        public void Attach( object target, bool propagateToItems = true )
        {
            if ( target == null )
            {
                throw new ArgumentNullException( nameof(target) );
            }

            this.AttachImpl( target, true );

            if ( propagateToItems )
            {
                target.QueryInterface<IAggregatable>()?.VisitChildren( ( child, childInfo, state ) =>
                {
                    var recordable = child.QueryInterface<IRecordable>();
                    if ( recordable != null && recordable.Recorder == null )
                    {
                        this.Attach( child );
                    }

                    return true;
                } );
            }
        }

        internal void AttachImpl( object target, bool addOperation )
        {
            var recordable = target.QueryInterface<IRecordable>();
            if ( recordable == null && target is IDynamicallyAdvisableCollection collection )
            {
                // An advisable collection becomes recordable when it is attached.
                RecordableImpl.Advice( collection, RecordableOptions.Default );
                recordable = target.QueryInterface<IRecordable>();
            }

            if ( recordable == null )
            {
                throw new ArgumentException( "The object is not recordable.", nameof(target) );
            }

            if ( recordable.Recorder == this )
            {
                return;
            }

            if ( recordable.Recorder != null )
            {
                throw new InvalidOperationException( "The object is already attached to another recorder." );
            }

            recordable.Recorder = this;

            if ( addOperation )
            {
                this.AddToCurrentOperation( new AttachObjectToRecorderOperation( this, target, UntrackOptions.None ) );
            }
        }

        /// <summary>
        /// Detaches a recordable object from the recorder, which stops recording its changes.
        /// </summary>
        public void Detach( object target )
        {
            if ( target == null )
            {
                throw new ArgumentNullException( nameof(target) );
            }

            this.Detach( target, UntrackOptions.DetachTracker, true );
        }

        internal void Detach( object target, UntrackOptions options, bool addOperation )
        {
            var recordable = target.QueryInterface<IRecordable>();
            if ( recordable == null || recordable.Recorder != this )
            {
                throw new InvalidOperationException( "The object is not attached to this recorder." );
            }

            if ( addOperation )
            {
                this.AddToCurrentOperation( new DetachObjectFromRecorderOperation( this, target, options ) );
            }

            recordable.Recorder = null;
        }

        #endregion

        private void OnStateChanged()
        {
            var handler = this.PropertyChanged;
            if ( handler == null )
            {
                return;
            }

            handler( this, new PropertyChangedEventArgs( nameof(this.CanUndo) ) );
            handler( this, new PropertyChangedEventArgs( nameof(this.CanRedo) ) );
            handler( this, new PropertyChangedEventArgs( nameof(this.UndoOperations) ) );
            handler( this, new PropertyChangedEventArgs( nameof(this.RedoOperations) ) );
        }
    }

    /// <summary>
    /// A scope opened by the recorder for a change made outside any scope; disposing it records the change.
    /// </summary>
    internal struct ImplicitRecordingScope : IDisposable
    {
        private readonly RecordingScope scope;

        internal ImplicitRecordingScope( RecordingScope scope )
        {
            this.scope = scope;
        }

        public bool RequiresOperationDescriptor => this.scope != null && this.scope.RequiresOperationDescriptor;

        public void SetOperationDescriptor( IOperationDescriptor descriptor )
        {
            this.scope.OperationDescriptor = descriptor;
        }

        public void SetOperationDescriptor( Operation operation )
        {
            this.scope.OperationDescriptor = operation.OperationDescriptor;
        }

        public void Dispose()
        {
            this.scope?.Dispose();
        }
    }
}

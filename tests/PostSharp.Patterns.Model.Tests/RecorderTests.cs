/*
 * Exercises the undo/redo recorder on an advisable list of strings. Each test gets a fresh
 * recorder with the list attached and an empty history. List changes then land as operations on
 * the undo stack, undo moves them to the redo stack, and a new change empties the redo stack.
 * Scopes merge changes into one named operation or roll them back, restore points mark a place in
 * the history, and misuse raises the recorder's own exceptions.
 */
using System;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Recording;
using Xunit;

namespace PostSharp.Patterns.Model.Tests
{
    public class RecorderTests
    {
        private static (Recorder recorder, AdvisableCollection<string> list) Attached()
        {
            var recorder = new Recorder();
            var list = new AdvisableCollection<string>();
            recorder.Attach( list );
            // Clearing after attaching gives each test an empty history, so counts such as three
            // operations for three changes hold.
            recorder.Clear();
            return (recorder, list);
        }

        [Fact]
        public void RecordsUndoesAndRedoesChanges()
        {
            var (recorder, list) = Attached();

            list.Add( "a" );
            list.Add( "b" );
            // The indexer write is a third operation: the list goes from a, b to c, b.
            list[0] = "c";
            Assert.Equal( 3, recorder.UndoOperations.Count );

            // Trace: c, b undoes to a, b (the replace), then to a (the second add); two redos give
            // c, b again.
            recorder.Undo();
            Assert.Equal( new[] { "a", "b" }, list.ToArray() );
            recorder.Undo();
            Assert.Equal( new[] { "a" }, list.ToArray() );
            Assert.True( recorder.CanRedo );

            recorder.Redo();
            recorder.Redo();
            Assert.Equal( new[] { "c", "b" }, list.ToArray() );
            Assert.False( recorder.CanRedo );

            // A new change drops what could be redone.
            recorder.Undo();
            // Undo returns the list to a, b, and the new add makes it a, b, d while clearing what
            // could be redone.
            list.Add( "d" );
            Assert.False( recorder.CanRedo );
            Assert.Equal( new[] { "a", "b", "d" }, list.ToArray() );
        }

        [Fact]
        public void ScopeGroupsChangesIntoOneOperation()
        {
            var (recorder, list) = Attached();

            using ( var scope = recorder.OpenScope( "Fill" ) )
            {
                list.Add( "a" );
                list.Add( "b" );

                // A nested scope adds its operation to the outer one.
                using ( recorder.OpenScope() )
                {
                    list.Add( "c" );
                }
            }

            // Three adds over two nested scopes give a single operation, named by the outer scope.
            var operation = Assert.Single( recorder.UndoOperations );
            Assert.Equal( "Fill", operation.Name );

            recorder.Undo();
            Assert.Empty( list );
            recorder.Redo();
            Assert.Equal( new[] { "a", "b", "c" }, list.ToArray() );

            // An atomic scope that is not completed rolls its changes back.
            using ( recorder.OpenScope( RecordingScopeOption.Atomic ) )
            {
                list.Clear();
                Assert.Empty( list );
            }

            // The cleared list is back to a, b, c once the scope ends, and no operation was added
            // for it.
            Assert.Equal( new[] { "a", "b", "c" }, list.ToArray() );
            Assert.Single( recorder.UndoOperations );
        }

        [Fact]
        public void MistakesGiveTheRecordersOwnErrors()
        {
            var (recorder, list) = Attached();

            // Both stacks are empty after Attached, so undo and redo each throw.
            var exception = Assert.Throws<InvalidOperationException>( () => recorder.Undo() );
            Assert.Equal( "There is no operation to undo.", exception.Message );
            Assert.Throws<InvalidOperationException>( () => recorder.Redo() );

            // Undo is refused while a scope is open.
            using ( recorder.OpenScope() )
            {
                list.Add( "a" );
                Assert.Throws<InvalidOperationException>( () => recorder.Undo() );
            }

            // An object belongs to one recorder only.
            Assert.Throws<InvalidOperationException>( () => new Recorder().Attach( list ) );
            // An object that cannot be recorded, such as a plain object, is refused with
            // ArgumentException rather than InvalidOperationException.
            Assert.Throws<ArgumentException>( () => recorder.Attach( new object() ) );
        }

        [Fact]
        public void RestorePointsMarkWhereToUndoTo()
        {
            var (recorder, list) = Attached();

            list.Add( "a" );
            var restorePoint = recorder.AddRestorePoint( "after a" );
            list.Add( "b" );
            list.Add( "c" );

            recorder.UndoTo( restorePoint );
            Assert.Equal( new[] { "a" }, list.ToArray() );
            // Three entries are redoable though only two adds were undone: the restore point
            // counts as an entry too.
            Assert.Equal( 3, recorder.RedoOperations.Count );

            // A restore point alone is nothing to undo.
            Assert.True( restorePoint.Remove() );
            Assert.True( recorder.CanUndo );
            // With the restore point removed, the add of a is the only entry left, so one undo
            // empties the history.
            recorder.Undo();
            Assert.False( recorder.CanUndo );
        }
    }
}

/*
 * Checks that the advisable list, dictionary and hash set raise notifications matching each
 * operation. The list test logs every CollectionChanged event with its indices and the count read
 * inside the handler, logs every PropertyChanged name, and compares the whole sequence. The
 * dictionary and set tests log only the actions.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using PostSharp.Patterns.Collections;
using Xunit;

// One class at a time, as the runtime and IDE tests: Mono's test host crashed once with them in parallel, under load.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.Patterns.Model.Tests
{
    public class AdvisableCollectionTests
    {
        [Fact]
        public void CollectionRaisesItsChangeEvents()
        {
            var list = new AdvisableCollection<string> { "a" };
            var events = new List<string>();
            // The count read here is the count after the change: adding "b" to {"a"} shows 2.
            list.CollectionChanged += ( sender, args ) =>
            {
                // The change is complete when the event comes.
                events.Add( $"{args.Action}:{args.NewStartingIndex}:{args.OldStartingIndex}:{list.Count}" );
            };
            list.PropertyChanged += ( sender, args ) => events.Add( args.PropertyName );

            list.Add( "b" );
            list[0] = "c";
            list.Move( 0, 1 );
            list.RemoveAt( 0 );
            list.Clear();

            // Each change gives one collection event followed by "Count" and "Item[]", even for
            // Replace and Move, where the count stays 2. Move(0, 1) reports new index 1 and old
            // index 0. RemoveAt(0) has no new index (-1). Clear is a Reset with both indices -1
            // and a count of 0.
            Assert.Equal( new[]
            {
                "Add:1:-1:2", "Count", "Item[]",
                "Replace:0:0:2", "Count", "Item[]",
                "Move:1:0:2", "Count", "Item[]",
                "Remove:-1:0:1", "Count", "Item[]",
                "Reset:-1:-1:0", "Count", "Item[]"
            }, events );

            // A change that does nothing raises nothing.
            events.Clear();
            Assert.False( list.Remove( "x" ) );
            Assert.Empty( events );
        }

        [Fact]
        public void DictionaryAndSetRaiseTheirChangeEvents()
        {
            var dictionary = new AdvisableDictionary<string, int>();
            var actions = new List<NotifyCollectionChangedAction>();
            dictionary.CollectionChanged += ( sender, args ) => actions.Add( args.Action );
            // Setting a new key reports Add, and setting the same key again reports Replace.
            dictionary["x"] = 1;
            dictionary["x"] = 2;
            Assert.True( dictionary.Remove( "x" ) );
            Assert.Equal( new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Remove }, actions.ToArray() );

            var set = new AdvisableHashSet<int>();
            actions.Clear();
            set.CollectionChanged += ( sender, args ) => actions.Add( args.Action );
            Assert.True( set.Add( 1 ) );
            // Adding an element that is already there returns false and raises no event.
            Assert.False( set.Add( 1 ) );
            set.UnionWith( new[] { 1, 2, 3 } );
            set.ExceptWith( new[] { 1 } );
            Assert.Equal( new[] { 2, 3 }, set.ToArray() );
            // Only 1, 2 and 3 ever enter the set and only 1 leaves it, which yields three Add
            // actions and one Remove.
            Assert.Equal( new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove }, actions.ToArray() );
        }
    }
}

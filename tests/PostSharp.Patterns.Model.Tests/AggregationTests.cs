/*
 * Tests parent-child aggregation on Node objects. BuildTree makes a small tree, and the tests
 * check parent links, walking the tree with a visitor, detaching and re-attaching a child with its
 * events, and refusing a second parent or a cycle. Each test builds its own nodes, so no test
 * shares state with another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Model;
using Xunit;

namespace PostSharp.Patterns.Model.Tests
{
    public class AggregationTests
    {
        /// <summary>
        /// The shape is root with children a and b, then a1 under a; each call returns fresh nodes.
        /// </summary>
        private static (Node root, Node a, Node b, Node a1) BuildTree()
        {
            var root = new Node( "root" );
            var a = new Node( "a" );
            var b = new Node( "b" );
            var a1 = new Node( "a1" );
            root.Children.Add( a );
            root.Children.Add( b );
            a.Children.Add( a1 );
            return (root, a, b, a1);
        }

        [Fact]
        public void ServicesWalkTheTreeOfChildrenAndParents()
        {
            var (root, a, b, a1) = BuildTree();

            // Items of a child collection have the collection's owner as parent.
            Assert.Same( root, a.Parent );
            Assert.Same( a, a1.Parent );
            Assert.Null( root.Parent );

            // Children come back in the order they were added: a, then b.
            Assert.Equal( new object[] { a, b }, root.GetChildren() );
            Assert.True( a1.IsDescendantOf( root ) );
            Assert.False( b.IsDescendantOf( a ) );

            var visited = new List<string>();
            root.VisitSelfAndDescendants( ( node, childInfo, state ) =>
            {
                visited.Add( node.ToString() );
                // Returning Default for a still lets a1 be visited, as the expected order root, a,
                // a1, b shows, so the walk is depth-first in insertion order.
                return node == a ? DescendantVisitorStatus.Default : DescendantVisitorStatus.ContinueWithChildren;
            } );
            Assert.Equal( new[] { "root", "a", "a1", "b" }, visited );

            // Parent surrogates are visited on request; a visitor can stop the walk.
            Assert.Contains( root.Children, root.GetChildren( ChildVisitorOptions.IncludeParentSurrogates ) );
            var count = 0;
            // The count reaches 2 on the second node visited, which returns Stop. The walk then
            // returns false, and the count staying at 2 proves no further node was visited.
            Assert.False( root.VisitSelfAndDescendants( ( node, childInfo, state ) => ++count == 2 ? DescendantVisitorStatus.Stop : DescendantVisitorStatus.Default ) );
            Assert.Equal( 2, count );
        }

        [Fact]
        public void RemovingAChildDetachesItAndRaisesParentChanged()
        {
            var (root, a, b, a1) = BuildTree();
            var changes = 0;
            a.ParentChanged += ( sender, args ) => changes++;

            // Removing a also detaches its subtree from root, as the a1 check below confirms.
            root.Children.Remove( a );
            Assert.Null( a.Parent );
            Assert.Equal( 1, changes );
            Assert.False( a1.IsDescendantOf( root ) );

            // Once detached, the object can join another parent.
            b.Children.Add( a );
            Assert.Same( b, a.Parent );
            // Re-attaching raises ParentChanged again, so the total is 2.
            Assert.Equal( 2, changes );
        }

        [Fact]
        public void DetachedChildNoLongerHearsItsOldAncestors()
        {
            var root = new Node( "root" );
            var a = new Node( "a" );
            var changes = 0;
            a.AncestorChanged += ( sender, args ) => changes++;
            root.Children.Add( a );
            root.Children.Remove( a );
            // Resets the count so that only events after the detach are counted.
            changes = 0;

            // The old parent moves under a new one: the detached child is no longer its descendant.
            new Node( "top" ).Children.Add( root );
            // Zero means root gaining a parent no longer reaches the detached a.
            Assert.Equal( 0, changes );
        }

        [Fact]
        public void ChildOfTwoParentsIsRefused()
        {
            var (root, a, b, a1) = BuildTree();

            // a1 already has a as its parent, so adding it under b throws.
            var exception = Assert.Throws<InvalidOperationException>( () => b.Children.Add( a1 ) );
            Assert.Contains( "already been attached to a different parent", exception.Message );

            // The refused child is neither added nor moved.
            Assert.Empty( b.Children );
            Assert.Same( a, a1.Parent );

            // An object cannot become its own ancestor.
            Assert.Throws<InvalidOperationException>( () => a1.Children.Add( root ) );
            // Adding root under a1, its own descendant, is refused, and root keeps no parent.
            Assert.Null( root.Parent );
        }
    }
}

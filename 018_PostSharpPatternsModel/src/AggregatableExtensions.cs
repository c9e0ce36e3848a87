using JetBrains.Annotations;
using PostSharp.Collections;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model.TypeAdapters;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Provides extension methods for the <see cref="IAggregatable"/> interface.
    /// </summary>
    public static class AggregatableExtensions
    {
        /// <summary>
        /// Determines if the current object is a child (direct or indirect) of a given ancestor.
        /// </summary>
        /// <param name="child">A direct or indirect child of an object.</param> 
        /// <param name="ancestor">A direct or indirect ancestor.</param>
        /// <returns>True if <paramref name="ancestor"/> is a direct or indirect parent of the current object.</returns>
        public static bool IsDescendantOf([NotNull] this IAggregatable child, [CanBeNull]object ancestor)
        {
            // A null child is never a descendant, and no exception is thrown.
            if (child == null)
            {
                return false;
            }

            // An object counts as its own descendant, so IsDescendantOf(x, x) is true.
            if (ReferenceEquals(child, ancestor))
            {
                return true;
            }

            var parent = child.Parent.QueryInterface<IAggregatable>();

            if (parent == null)
            {
                return false;
            }

            // Recurses up the parent chain, one call per level; the depth of the hierarchy sets
            // the stack depth.
            return parent.IsDescendantOf(ancestor);
        }

        /// <summary>
        /// Delegates are cached in static fields so each call does not allocate a new one.
        /// </summary>
        private static readonly ChildVisitor getChildrenVisitorDelegate = GetChildrenVisitor;
        private static readonly ChildVisitor getDistinctChildrenVisitorDelegate = GetDistinctChildrenVisitor;

        /// <summary>
        /// Creates a list of children of a given parent.
        /// </summary>
        /// <param name="parent">Parent whose children have to be returned.</param>
        /// <param name="options">Options.</param>
        /// <returns>The list of children of <paramref name="parent"/>.</returns>
        /// <seealso cref="GetChildrenVisitor"/>
        public static IList<object> GetChildren( [NotNull] this IAggregatable parent, ChildVisitorOptions options = ChildVisitorOptions.None )
        {
            if ( parent == null )
                throw new ArgumentNullException( nameof(parent) );

            List<object> list = new List<object>();

            parent.VisitChildren( getChildrenVisitorDelegate, options, list );
            return list;
        }

        /// <summary>
        /// Appends the current child element to the list of children.
        /// </summary>
        /// <param name="child">Current child.</param>
        /// <param name="childinfo">Path to the child.</param>
        /// <param name="state">List of children, expected to be of type <see cref="List{Object}"/>.</param>
        /// <returns>Always <b>true</b>.</returns>
        /// <seealso cref="GetChildren"/>
        private static bool GetChildrenVisitor( object child, ChildInfo childinfo, object state )
        {
            ( (List<object>) state ).Add( child );
            return true;
        }

        /// <summary>
        /// Creates a unique collection of children for a given parent.
        /// </summary>
        /// <param name="parent">Parent whose children have to be returned.</param>
        /// <param name="options">Options.</param>
        /// <returns>The unique collection of children of <paramref name="parent"/>.</returns>
        /// <seealso cref="GetDistinctChildrenVisitor"/>
        public static HashSet<object> GetDistinctChildren([NotNull] this IAggregatable parent, ChildVisitorOptions options = ChildVisitorOptions.None)
        {
            if ( parent == null )
                throw new ArgumentNullException( nameof(parent) );

            HashSet<object> set = new HashSet<object>();

            parent.VisitChildren( getDistinctChildrenVisitorDelegate, options, set );
            return set;
        }

        /// <summary>
        /// Adds the current child element to the set of children.
        /// </summary>
        /// <param name="child">Current child.</param>
        /// <param name="childinfo">Path to the child.</param>
        /// <param name="state">List of children, expected to be of type <see cref="HashSet{Object}"/>.</param>
        /// <returns>Always <b>true</b>.</returns>
        /// <seealso cref="GetDistinctChildren"/>
        private static bool GetDistinctChildrenVisitor( object child, ChildInfo childinfo, object state )
        {
            ( (HashSet<object>) state ).Add( child );
            return true;
        }


        /// <summary>
        /// Visits the hierarchy of descendants of the current element, in pre-order.
        /// </summary>
        /// <param name="parent">Parent node of the hierarchy to traverse.</param>
        /// <param name="visitor">Delegate to a method that will be invoked for each descendant.</param>
        /// <param name="options">Options.</param>
        /// <param name="state">An argument that will be passed back to <paramref name="visitor"/>.</param>
        /// <returns>True if all elements have been visited, false if <paramref name="visitor"/> returned <see cref="DescendantVisitorStatus.Stop"/>.</returns>
        public static bool VisitSelfAndDescendants([NotNull] this IAggregatable parent, DescendantVisitor visitor, ChildVisitorOptions options = ChildVisitorOptions.None, object state = null)
        {
            if ( parent == null )
                throw new ArgumentNullException( nameof(parent) );
            if (visitor == null)
                throw new ArgumentNullException(nameof(visitor));

            VisitSelfAndDescendantsImpl implementation = new VisitSelfAndDescendantsImpl( visitor, options, state );
            // The root is queried through dynamic advising, so an advised wrapper is visited
            // rather than the raw object.
            return implementation.Visit(DynamicAdvisingServices.QueryObject(parent));
        }

        internal class VisitSelfAndDescendantsImpl
        {
            
            private readonly DescendantVisitor userVisitor;
            private readonly ChildVisitorOptions options;
            private readonly object userState;
            /// <summary>
            /// A static delegate with the implementation passed as state lets one delegate serve
            /// every nested level without closures.
            /// </summary>
            private static readonly ChildVisitor delegateToSelf = Visit;

            public VisitSelfAndDescendantsImpl( DescendantVisitor userVisitor, ChildVisitorOptions options, object userState )
            {
                this.userVisitor = userVisitor;
                this.options = options;
                this.userState = userState;
            }

            public bool Visit( [NotNull] object obj )
            {
                // The root has no ChildInfo, so the user visitor gets null for it.
                return Visit( obj, null, this );
            }
           

            private static bool Visit( [NotNull] object obj, ChildInfo childInfo, object state )
            {
                VisitSelfAndDescendantsImpl implementation = (VisitSelfAndDescendantsImpl) state;

                DescendantVisitorStatus status = implementation.userVisitor( obj, childInfo, implementation.userState );

                switch ( status )
                {
                    // ContinueWithSiblings skips this node's subtree but still returns true, so
                    // siblings are visited.
                    case DescendantVisitorStatus.ContinueWithSiblings:
                        break;

                    case DescendantVisitorStatus.Stop:
                        return false;

                    case DescendantVisitorStatus.Default:
                    default:

                        IAggregatable aggregatable = obj.QueryInterface<IAggregatable>();
                        if ( aggregatable != null )
                            if ( !aggregatable.VisitChildren( delegateToSelf, implementation.options, implementation ) )
                                return false;
                        break;
                }

                return true;
            }
        }


    }
}

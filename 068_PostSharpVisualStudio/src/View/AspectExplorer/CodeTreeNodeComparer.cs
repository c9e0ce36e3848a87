using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// Represents the type of comparison of two <see cref="CodeTreeNode"/> objects.
    /// </summary>
    [Immutable]
    internal class CodeTreeNodeComparer : IComparer, IComparer<CodeTreeNode>
    {
        /// <summary>
        /// Defines an order of declaration types. The view will display nodes
        /// sorted by this order instead of alphabetical order.
        /// </summary>
        /// <remarks>
        /// The order is the following: Namespace, Method, Property, Event, Field, Type, Generic, Others.
        /// </remarks>
        private static readonly ImmutableDictionary<DeclarationKind, int> priorities;

        /// <summary>
        /// Gets the current instance of <see cref="CodeTreeNodeComparer"/> sorting nodes in an alphabetical order.
        /// </summary>
        public static readonly CodeTreeNodeComparer AlphabeticalComparer;

        /// <summary>
        /// Gets the current instance of <see cref="CodeTreeNodeComparer"/> sorting nodes in a custom order.
        /// </summary>
        public static readonly CodeTreeNodeComparer ByObjectTypeComparer;

        /// <summary>
        /// Gets the current instance of <see cref="CodeTreeNodeComparer"/> for the by-object-access sort order.
        /// </summary>
        public static readonly CodeTreeNodeComparer ByObjectAccessComparer;

        private readonly CodeSortOrder sortOrder;

        static CodeTreeNodeComparer()
        {
            // The comparers are created before the priority table is filled, which is fine because
            // the constructor only stores the sort order.
            AlphabeticalComparer = new CodeTreeNodeComparer(CodeSortOrder.Alphabetically);
            ByObjectTypeComparer = new CodeTreeNodeComparer(CodeSortOrder.ByObjectType);
            ByObjectAccessComparer = new CodeTreeNodeComparer(CodeSortOrder.ByObjectAccess);

            // Lower numbers sort first; for example, a Method (2) comes before a Field (5).
            ImmutableDictionary<DeclarationKind, int>.Builder builder = ImmutableDictionary.CreateBuilder<DeclarationKind, int>();
            builder.Add(DeclarationKind.Namespace, 1);
            builder.Add(DeclarationKind.Method, 2);
            builder.Add(DeclarationKind.Property, 3);
            builder.Add(DeclarationKind.Event, 4);
            builder.Add(DeclarationKind.Field, 5);
            builder.Add(DeclarationKind.Type, 6);
            builder.Add(DeclarationKind.Generic, 7);
            priorities = builder.ToImmutable();
        }

        protected CodeTreeNodeComparer( CodeSortOrder sortOrder )
        {
            this.sortOrder = sortOrder;
        }

        /// <summary>
        /// Gets the order in which a given declaration should be placed in a tree node collection.
        /// </summary>
        private static int GetPriorityByKind( DeclarationInfo declarationInfo )
        {
            // A node without a declaration gets 0, so it sorts before every known kind.
            if ( declarationInfo == null )
                return 0;

            int order;
            // Kinds missing from the table get 10, placing them after Generic (7) in the "Others"
            // group.
            if ( !priorities.TryGetValue( declarationInfo.Kind, out order ) )
                order = 10;

            return order;
        }

        public int Compare( object x, object y )
        {
            // Both arguments must be CodeTreeNode instances; any other type makes the cast throw.
            return this.Compare( (CodeTreeNode) x, (CodeTreeNode) y );
        }

        public int Compare( CodeTreeNode x, CodeTreeNode y )
        {
            int compareResult = 0;
            switch ( this.sortOrder )
            {
                case CodeSortOrder.ByObjectType:
                    // Only the by-kind order compares kinds; the alphabetical and by-access orders
                    // fall through with zero and sort by text alone.
                    compareResult = GetPriorityByKind( x.Declaration ).CompareTo( GetPriorityByKind( y.Declaration ) );

                    break;
            }

            if ( compareResult != 0 )
            {
                return compareResult;
            }
            else
            {
                // Ties on kind, and every non-kind order, are settled by the node text using the
                // current culture's string comparison.
                return x.Text.CompareTo( y.Text );
            }
        }
    }
}

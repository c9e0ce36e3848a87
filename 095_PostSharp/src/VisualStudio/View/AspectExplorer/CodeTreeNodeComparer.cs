/*
 * Orders code tree view models for the aspect explorer under one of three sort modes, each exposed
 * as a shared instance. Every mode compares names, but only the object-type mode first ranks nodes
 * by declaration kind through a static priority table, falling back to the name on ties. The
 * non-generic overload casts both arguments and hands them to the typed one.
 */
namespace PostSharp.VisualStudio.View.AspectExplorer
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Immutable;

    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Services.Configuration;

    [Immutable]
    internal class CodeTreeNodeComparer : IComparer, IComparer<CodeTreeNodeViewModel>
    {
        /// <summary>
        /// A lower value sorts first; the table is built once in the static constructor.
        /// </summary>
        private static readonly ImmutableDictionary<DeclarationKind, int> priorities;

        static CodeTreeNodeComparer()
        {
            AlphabeticalComparer = new CodeTreeNodeComparer( CodeSortOrder.Alphabetically );
            ByObjectTypeComparer = new CodeTreeNodeComparer( CodeSortOrder.ByObjectType );
            ByObjectAccessComparer = new CodeTreeNodeComparer( CodeSortOrder.ByObjectAccess );

            var builder = ImmutableDictionary.CreateBuilder<DeclarationKind, int>();
            builder.Add( DeclarationKind.Namespace, 1 );
            builder.Add( DeclarationKind.Method, 2 );
            builder.Add( DeclarationKind.Property, 3 );
            builder.Add( DeclarationKind.Event, 4 );
            builder.Add( DeclarationKind.Field, 5 );
            builder.Add( DeclarationKind.Type, 6 );
            builder.Add( DeclarationKind.Generic, 7 );
            priorities = builder.ToImmutable();
        }

        public static readonly CodeTreeNodeComparer AlphabeticalComparer;


        public static readonly CodeTreeNodeComparer ByObjectTypeComparer;
        public static readonly CodeTreeNodeComparer ByObjectAccessComparer;

        private readonly CodeSortOrder sortOrder;

        protected CodeTreeNodeComparer( CodeSortOrder sortOrder )
        {
            this.sortOrder = sortOrder;
        }

        /// <summary>
        /// Kinds missing from the table get 10, which places them after Generic (7).
        /// </summary>
        private static int GetPriorityByKind(DeclarationKind kind)
        {
            int priority;
            if (!priorities.TryGetValue(kind, out priority))
            {
                priority = 10;
            }

            return priority;
        }

        public int Compare(object x, object y)
        {
            return this.Compare((CodeTreeNodeViewModel)x, (CodeTreeNodeViewModel)y);
        }

        public int Compare(CodeTreeNodeViewModel x, CodeTreeNodeViewModel y)
        {
            var result = 0;

            // The alphabetical and by-access modes skip this step, so result stays 0 and they sort
            // by name only.
            var sortOrder = this.sortOrder;
            if (sortOrder == CodeSortOrder.ByObjectType)
            {
                // Example: Method (2) against Field (5) gives a negative result, so the method
                // sorts first.
                result = GetPriorityByKind(x.Kind).CompareTo(GetPriorityByKind(y.Kind));
            }

            if (result != 0)
            {
                return result;
            }
            // Reached on equal priority, such as two Type nodes, or in the modes that skip the
            // kind ranking.
            return x.Name.CompareTo(y.Name);
        }
    }
}

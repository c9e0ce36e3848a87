/*
 * Orders CodeTreeNodes for a TreeView's sorter through three shared instances, one per
 * CodeSortOrder. ByObjectType first compares a rank taken from the node's declaration kind and
 * then falls back to the node text; the other two orders compare the text alone.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using System.Collections;
    using System.Collections.Generic;

    using Model;
    using PostSharp.VisualStudio.Model.Code;

    class CodeTreeNodeComparer : IComparer<CodeTreeNode>, IComparer
    {
        readonly CodeSortOrder sortOrder;
        /// <summary>
        /// Kind ranks shared by all instances; a lower rank sorts first.
        /// </summary>
        private static readonly Dictionary<DeclarationKind, int> priorities;

        public static CodeTreeNodeComparer AlphabeticalComparer;
        public static CodeTreeNodeComparer ByObjectTypeComparer;
        public static CodeTreeNodeComparer ByObjectAccessComparer;

        static CodeTreeNodeComparer()
        {
            priorities = new Dictionary<DeclarationKind, int>();
            AlphabeticalComparer = new CodeTreeNodeComparer(CodeSortOrder.Alphabetically);
            ByObjectTypeComparer = new CodeTreeNodeComparer(CodeSortOrder.ByObjectType);
            ByObjectAccessComparer = new CodeTreeNodeComparer(CodeSortOrder.ByObjectAccess);

            priorities.Add(DeclarationKind.Namespace, 1);
            priorities.Add(DeclarationKind.Method, 2);
            priorities.Add(DeclarationKind.Property, 3);
            priorities.Add(DeclarationKind.Event, 4);
            priorities.Add(DeclarationKind.Field, 5);
            priorities.Add(DeclarationKind.Type, 6);
            priorities.Add(DeclarationKind.Generic, 7);
        }
        
        private CodeTreeNodeComparer(CodeSortOrder sortOrder)
        {
            this.sortOrder = sortOrder;
        }

        /// <summary>
        /// Gets the sorting priority of a declaration, based on its <see cref="DeclarationKind"/>.
        /// </summary>
        private static int GetPriorityByKind(DeclarationInfo declarationInfo)
        {
            if (declarationInfo == null)
            {
                // Nodes without a declaration, such as grouping nodes, rank 0 and so come before
                // any namespace, which ranks 1.
                return 0;
            }

            int priority;
            if (!priorities.TryGetValue(declarationInfo.Kind, out priority))
            {
                // Kinds missing from the table, such as Parameter or Accessor, rank 10 and so come
                // after Generic, which ranks 7.
                priority = 10;
            }

            return priority;
        }

        /// <summary>
        /// TreeView.TreeViewNodeSorter takes the non-generic interface; the casts throw if a node
        /// is not a CodeTreeNode.
        /// </summary>
        public int Compare(object x, object y)
        {
            return Compare((CodeTreeNode)x, (CodeTreeNode)y);
        }

        public int Compare(CodeTreeNode x, CodeTreeNode y)
        {
            int comparisonResult = 0;

            switch (sortOrder)
            {
                case CodeSortOrder.ByObjectType:
                    // Example: a Method node named Zed (rank 2) comes before a Type node named
                    // Alpha (rank 6) here, while alphabetical order puts Alpha first.
                    comparisonResult = GetPriorityByKind(x.Declaration).CompareTo(GetPriorityByKind(y.Declaration));
                    break;
            }

            if (comparisonResult != 0)
                return comparisonResult;

            // Ties, and every comparison in the other two orders, fall to string.CompareTo, which
            // compares using the current culture.
            return x.Text.CompareTo(y.Text);
        }
    }
}

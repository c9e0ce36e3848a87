/*
 * Orders aspect explorer tree nodes for the tree view's sorter through three shared instances that
 * differ only in sort order. Under ByObjectType, nodes are first ranked by declaration kind and
 * then by text. Under the other orders only the text comparison applies.
 */
using System.Collections;
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    internal class CodeTreeNodeComparer : IComparer, IComparer<CodeTreeNode>
    {
        /// <summary>
        /// Kind ranks shared by all instances. The static constructor fills the table after
        /// creating the instances, which works because the instances read it only when comparing.
        /// </summary>
        private static readonly Dictionary<DeclarationKind, int> priorities;
        private readonly CodeSortOrder sortOrder;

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

        public static CodeTreeNodeComparer AlphabeticalComparer;
        public static CodeTreeNodeComparer ByObjectTypeComparer;
        public static CodeTreeNodeComparer ByObjectAccessComparer;

        private static int GetPriorityByKind(DeclarationInfo declarationInfo)
        {
            // Pseudo-nodes carry no declaration, so rank 0 sorts them before every declared node;
            // kinds absent from the table get 10 and sort after all listed kinds.
            if (declarationInfo == null)
                return 0;

            int priority;

            if (!priorities.TryGetValue(declarationInfo.Kind, out priority))
                priority = 10;

            return priority;
        }

        public int Compare(object x, object y)
        {
            // The casts throw InvalidCastException if the tree holds nodes of another type.
            return this.Compare((CodeTreeNode)x, (CodeTreeNode)y);
        }

        public int Compare(CodeTreeNode x, CodeTreeNode y)
        {
            int result = 0;

            switch (this.sortOrder)
            {
                case CodeSortOrder.ByObjectType:
                    // Example: a method named Zeta (rank 2) sorts before a field named Alpha (rank
                    // 5) here, whereas alphabetically Alpha comes first.
                    result = GetPriorityByKind(x.Declaration).CompareTo(GetPriorityByKind(y.Declaration));
                    break;
            }

            if (result != 0)
                return result;

            return x.Text.CompareTo(y.Text);
        }
    }
}

/*
 * Builds an identifier for a Visual Basic syntax node by walking from the node up through its
 * ancestors and recording the name of each enclosing declaration, innermost first. Create starts a
 * fresh IdentificationVisitor for each call. The visitor asks the shared name visitor for each
 * declaration's name and keeps climbing through Parent until the root. Header statements add their
 * name and skip their own enclosing block, so each declaration is named only once.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    [Immutable]
    internal class VisualBasicSyntaxNodeIdentifierFactory
    {
        [Child]
        private VisualBasicSyntaxNodeNameVisitor nameVisitor = new VisualBasicSyntaxNodeNameVisitor();

        /// <summary>
        /// Example: a Parameter inside a SubStatement, in a SubBlock, in a ClassBlock, in a
        /// NamespaceBlock gives the names parameter, sub, class, namespace, in that order.
        /// </summary>
        public SyntaxNodeIdentifier Create(SyntaxNode node)
        {
            // A new visitor per call keeps each call's name list separate.
            var visitor = new IdentificationVisitor(nameVisitor);
            visitor.Visit(node);
            return new SyntaxNodeIdentifier(visitor.parentNames);
        }

        [ThreadAffine]
        private class IdentificationVisitor : VisualBasicSyntaxVisitor
        {
            [Child]
            public AdvisableCollection<string> parentNames = new AdvisableCollection<string>(8);

            [Reference]
            private readonly VisualBasicSyntaxNodeNameVisitor nameVisitor;

            public IdentificationVisitor(VisualBasicSyntaxNodeNameVisitor nameVisitor)
            {
                this.nameVisitor = nameVisitor;
            }

            /// <summary>
            /// Any node that is not a named declaration adds nothing. Its parent is visited next,
            /// and the walk stops once a node has no parent.
            /// </summary>
            public override void DefaultVisit(SyntaxNode node)
            {
                if (node.Parent != null)
                    Visit(node.Parent);
            }

            public override void Visit(SyntaxNode node)
            {
                switch (node.Kind())
                {
                    // Declaration kinds that carry their own name: record it, then fall through to
                    // DefaultVisit below to keep climbing.
                    case SyntaxKind.NamespaceBlock:
                    case SyntaxKind.ModuleBlock:
                    case SyntaxKind.StructureBlock:
                    case SyntaxKind.InterfaceBlock:
                    case SyntaxKind.ClassBlock:
                    case SyntaxKind.EnumBlock:
                    case SyntaxKind.EnumMemberDeclaration:
                    case SyntaxKind.SubBlock:
                    case SyntaxKind.FunctionBlock:
                    case SyntaxKind.OperatorBlock:
                    case SyntaxKind.GetAccessorBlock:
                    case SyntaxKind.SetAccessorBlock:
                    case SyntaxKind.AddHandlerAccessorBlock:
                    case SyntaxKind.RemoveHandlerAccessorBlock:
                    case SyntaxKind.PropertyBlock:
                    case SyntaxKind.EventBlock:
                    case SyntaxKind.SubNewStatement:
                    case SyntaxKind.DelegateSubStatement:
                    case SyntaxKind.DelegateFunctionStatement:
                    case SyntaxKind.FieldDeclaration:
                    case SyntaxKind.Parameter:
                        parentNames.Add(nameVisitor.Visit(node));
                        break;

                    // Header statements record their name but need the kind of their enclosing
                    // block. If that block were visited normally it would record the same
                    // declaration a second time.
                    case SyntaxKind.NamespaceStatement:
                        Visit(node, SyntaxKind.NamespaceBlock);
                        return;
                    case SyntaxKind.ClassStatement:
                        Visit(node, SyntaxKind.ClassBlock);
                        return;
                    case SyntaxKind.ModuleStatement:
                        Visit(node, SyntaxKind.ModuleBlock);
                        return;
                    case SyntaxKind.StructureStatement:
                        Visit(node, SyntaxKind.StructureBlock);
                        return;
                    case SyntaxKind.InterfaceStatement:
                        Visit(node, SyntaxKind.InterfaceBlock);
                        return;
                    case SyntaxKind.EnumStatement:
                        Visit(node, SyntaxKind.EnumBlock);
                        return;
                    case SyntaxKind.SubStatement:
                        Visit(node, SyntaxKind.SubBlock);
                        return;
                    case SyntaxKind.FunctionStatement:
                        Visit(node, SyntaxKind.FunctionBlock);
                        return;
                    case SyntaxKind.OperatorStatement:
                        Visit(node, SyntaxKind.OperatorBlock);
                        return;
                    case SyntaxKind.PropertyStatement:
                        Visit(node, SyntaxKind.PropertyBlock);
                        return;
                    case SyntaxKind.EventStatement:
                        Visit(node, SyntaxKind.EventBlock);
                        return;
                    case SyntaxKind.AddHandlerAccessorStatement:
                        Visit(node, SyntaxKind.AddHandlerAccessorBlock);
                        return;
                    case SyntaxKind.RemoveHandlerAccessorStatement:
                        Visit(node, SyntaxKind.RemoveHandlerAccessorBlock);
                        return;
                    case SyntaxKind.SetAccessorStatement:
                        Visit(node, SyntaxKind.SetAccessorBlock);
                        return;
                    case SyntaxKind.GetAccessorStatement:
                        Visit(node, SyntaxKind.GetAccessorBlock);
                        return;
                }

                // Reached by the declaration kinds above and by every unlisted kind. It moves on
                // to the parent.
                DefaultVisit(node);
            }

            /// <summary>
            /// Example: ClassStatement inside ClassBlock inside NamespaceBlock adds the class name,
            /// skips the ClassBlock and continues at the NamespaceBlock.
            /// </summary>
            private void Visit(SyntaxNode node, SyntaxKind ignoreParentKind)
            {
                parentNames.Add(nameVisitor.Visit(node));
                if (node.Parent != null)
                {
                    // Only the block whose kind matches is skipped. A statement found under some
                    // other parent kind lets the climb go on from that parent.
                    if (node.Parent.IsKind(ignoreParentKind))
                    {
                        DefaultVisit(node.Parent);
                        return;
                    }

                    // This visits node.Parent. DefaultVisit only looks at the parent of the node
                    // it is given.
                    DefaultVisit(node);
                }
            }
        }
    }
}

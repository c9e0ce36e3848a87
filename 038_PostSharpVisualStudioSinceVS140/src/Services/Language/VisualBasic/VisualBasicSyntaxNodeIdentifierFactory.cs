/*
 * Builds a SyntaxNodeIdentifier for a Visual Basic syntax node from the names of the node and its
 * enclosing declarations. Create runs a fresh IdentificationVisitor that starts at the given node
 * and climbs the Parent chain to the root. On the way it appends a name for each declaration-like
 * node it meets, so the list runs from innermost to outermost. The names come from the factory's
 * VisualBasicSyntaxNodeNameVisitor. A header statement such as a Sub or Class statement adds its
 * own name and then skips its matching block, so each declaration adds one name whether the walk
 * starts on the header or inside the body.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{
    [Immutable]
    internal class VisualBasicSyntaxNodeIdentifierFactory
    {
        /// <summary>
        /// Name visitor shared by every Create call; each IdentificationVisitor only holds a
        /// reference to it.
        /// </summary>
        [Child]
        private VisualBasicSyntaxNodeNameVisitor nameVisitor = new VisualBasicSyntaxNodeNameVisitor();
        public SyntaxNodeIdentifier Create(SyntaxNode node)
        {           
            // A new visitor per call keeps the collected names from leaking between calls.
            IdentificationVisitor identificationVisitor = new IdentificationVisitor(nameVisitor);
            identificationVisitor.Visit(node);

            // The names are passed in walk order: the starting node's own name, if any, comes
            // first and the outermost namespace comes last.
            return new SyntaxNodeIdentifier(identificationVisitor.parentNames);
        }
        
        [ThreadAffine]
        private class IdentificationVisitor : VisualBasicSyntaxVisitor
        {
            /// <summary>
            /// Names collected during one upward walk, appended innermost first.
            /// </summary>
            [Child]
            public AdvisableCollection<string> parentNames = new AdvisableCollection<string>(8);
            [Reference]
            private VisualBasicSyntaxNodeNameVisitor nameVisitor;

            public IdentificationVisitor(VisualBasicSyntaxNodeNameVisitor nameVisitor)
            {
                this.nameVisitor = nameVisitor;
            }

            /// <summary>
            /// Ends the walk at the root, the first node whose Parent is null.
            /// </summary>
            public override void DefaultVisit(SyntaxNode node)
            {
                // visiting back to parents to see whether we need to include any higher level nodes
                if (node.Parent != null)
                {
                    Visit(node.Parent);
                }
            }
            
            /// <summary>
            /// Every node on the chain passes through here. The kind picks one of three paths: a
            /// header statement takes the skip-block path, a naming kind adds a name, and any other
            /// kind adds nothing. The last two paths then continue to the parent.
            /// </summary>
            public override void Visit(SyntaxNode node)
            {
                switch ((SyntaxKind)node.RawKind)
                {
                    // treated as special cases in Visit(SyntaxNode node, SyntaxKind ignoreParentKind)
                    case SyntaxKind.NamespaceStatement:
                        // Returns at once because the overload below already continues the walk;
                        // falling through would visit the parent again.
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

                    // nodes contributing a name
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
                        // A parameter x of Sub Foo in Class C in Namespace N yields x, then Foo
                        // from the SubStatement, then C and N from their blocks: [x, Foo, C, N].
                        parentNames.Add(nameVisitor.Visit(node));
                        break;                                      
                } 

                DefaultVisit(node);
            }
            
            /// <summary>
            /// Adds the header's name, then resumes the walk above the block kind given, so that
            /// block does not add the same name again.
            /// </summary>
            private void Visit(SyntaxNode node, SyntaxKind ignoreParentKind)
            {
                parentNames.Add(nameVisitor.Visit(node));
                // here we compare the kind of the parent with the ignoreParent kind
                // if they don't match do the default visit, otherwise treat the parent as the child
                if (node.Parent != null)
                {
                    if (node.Parent.IsKind(ignoreParentKind))
                    {
                        // Visits the block's parent rather than the block, which skips the block's
                        // naming case.
                        DefaultVisit(node.Parent);
                    }
                    else
                    {
                        // The parent is not the matching block, so the walk goes on to that parent
                        // as usual.
                        DefaultVisit(node);
                    }                    
                }
              
            }
        }
        
    }
}

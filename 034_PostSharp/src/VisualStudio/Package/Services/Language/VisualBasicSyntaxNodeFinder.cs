/*
 * Finds the Visual Basic syntax node named by a stack of names, outermost name on top. The public
 * Visit stores the stack in a field and walks the tree depth-first. For each declaration-like
 * node, DefaultVisit asks the name visitor for the node's name and hands it to the private Visit.
 * That method pops a matching name, then either returns the node when the stack is empty or
 * searches the node's children for the next name. The stack is consumed as matching proceeds, so
 * each search needs its own stack.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    /// <summary>
    /// Attempts to detect a <see cref="SyntaxNodeIdentifier"/> in a <see cref="VisualBasicSyntaxNode"/>.
    /// </summary>
    [ThreadAffine(AttributePriority = 268435456)]
    internal class VisualBasicSyntaxNodeFinder : VisualBasicSyntaxVisitor<SyntaxNode>, IAttachable, IThreadAware
    {
        /// <summary>
        /// Stack of names still to match; the public Visit sets it and the private Visit pops it as
        /// each level matches.
        /// </summary>
        [ Reference ]
        SyntaxNodeIdentifier identification;
        [ Child ]
        VisualBasicSyntaxNodeNameVisitor nameVisitor = new VisualBasicSyntaxNodeNameVisitor();

        /// <summary>
        /// Returns the first match found among the root's descendants in child order, or null; the
        /// root itself is never compared by name.
        /// </summary>
        public SyntaxNode Visit( SyntaxNode root, SyntaxNodeIdentifier identification )
        {
            this.identification = identification;

            foreach ( SyntaxNode child in root.ChildNodes() )
            {
                SyntaxNode result = this.Visit( child );

                if ( result != null )
                {
                    return result;
                }
            }

            return null;
        }

        SyntaxNode Visit( string name, SyntaxNode enumerateChildren )
        {
            // When a declaration's name is not on top of the stack, its subtree is not searched
            // and null is returned.
            if ( identification.Any() && name == identification.Peek() )
            {
                identification.Pop();
                
                // For example, with "A" above "B", a node named "A" pops "A" and its children are
                // then searched for "B"; the node named "B" is returned because the stack is then
                // empty.
                if ( identification.Any() )
                {
                    foreach ( SyntaxNode child in enumerateChildren.ChildNodes() )
                    {
                        SyntaxNode result = this.Visit( child );

                        if ( result != null )
                        {
                            return result;
                        }
                    }
                }
                else
                {
                    return enumerateChildren;
                }
            }

            return null;
        }

        public override SyntaxNode DefaultVisit( SyntaxNode node )
        {
            switch ( node.Kind() )
            {
                case SyntaxKind.NamespaceStatement:
                case SyntaxKind.ModuleStatement:
                case SyntaxKind.StructureStatement:
                case SyntaxKind.InterfaceStatement:
                case SyntaxKind.ClassStatement:
                case SyntaxKind.EnumStatement:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.SubStatement:
                case SyntaxKind.FunctionStatement:
                case SyntaxKind.SubNewStatement:
                case SyntaxKind.DelegateSubStatement:
                case SyntaxKind.DelegateFunctionStatement:
                case SyntaxKind.EventStatement:
                case SyntaxKind.OperatorStatement:
                case SyntaxKind.PropertyStatement:
                case SyntaxKind.GetAccessorStatement:
                case SyntaxKind.SetAccessorStatement:
                case SyntaxKind.AddHandlerAccessorStatement:
                case SyntaxKind.RemoveHandlerAccessorStatement:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.Parameter:
                    {
                        // The node is passed along with its name so that its children can be
                        // searched or the node itself returned.
                        return this.Visit( nameVisitor.Visit( node ), node );
                    }
            }

            // Other nodes, such as blocks, are not compared by name but are searched through so
            // that nested declarations are reached.
            foreach ( SyntaxNode child in node.ChildNodes() )
            {
                SyntaxNode result = this.Visit( child );

                if ( result != null )
                {
                    return result;
                }
            }

            return null;
        }
    }
}

/*
 * Builds an identifier for a C# syntax node from the names of the node and its enclosing
 * declarations. Create hands a new IdentificationVisitor the factory's shared name visitor. The
 * visitor then climbs the Parent chain from the given node to the tree root. At each declaration
 * or parameter on the way, it records the name the name visitor yields. The collected names,
 * innermost first, become the SyntaxNodeIdentifier.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    [Immutable]
    internal class CSharpSyntaxNodeIdentifierFactory
    {
        [Child]
        private CSharpSyntaxNodeNameVisitor nameVisitor = new CSharpSyntaxNodeNameVisitor();

        /// <summary>
        /// A fresh visitor per call keeps each result's name list separate, while the name visitor
        /// is reused by every call.
        /// </summary>
        public SyntaxNodeIdentifier Create( SyntaxNode node )
        {
            IdentificationVisitor visitor = new IdentificationVisitor( this.nameVisitor );
            visitor.Visit( node );

            return new SyntaxNodeIdentifier( visitor.parentNames );
        }

        [ThreadAffine]
        private class IdentificationVisitor : CSharpSyntaxVisitor
        {
            [Reference]
            private readonly CSharpSyntaxNodeNameVisitor nameVisitor;
            /// <summary>
            /// Names are appended innermost first. For a parameter x of method M in class C in
            /// namespace N, the list is x, M, C, N.
            /// </summary>
            [Child]
            public AdvisableCollection<string> parentNames { get; private set; } = new AdvisableCollection<string>( 8 );

            public IdentificationVisitor( CSharpSyntaxNodeNameVisitor nameVisitor )
            {
                this.nameVisitor = nameVisitor;
            }

            /// <summary>
            /// Recursion ends at the root, whose Parent is null, so the walk is as deep as the
            /// node's nesting.
            /// </summary>
            public override void DefaultVisit( SyntaxNode node )
            {
                if (node.Parent != null)
                {
                    this.Visit( node.Parent );
                }
            }

            /// <summary>
            /// Kinds not listed here, such as statements or the compilation unit, add no name, but
            /// the walk still climbs through them.
            /// </summary>
            public override void Visit( SyntaxNode node )
            {
                switch (node.Kind())
                {
                    case SyntaxKind.NamespaceDeclaration:
                    case SyntaxKind.ClassDeclaration:
                    case SyntaxKind.EnumDeclaration:
                    case SyntaxKind.InterfaceDeclaration:
                    case SyntaxKind.StructDeclaration:
                    case SyntaxKind.DelegateDeclaration:

                    case SyntaxKind.EnumMemberDeclaration:

                    case SyntaxKind.FieldDeclaration:
                    case SyntaxKind.EventFieldDeclaration:

                    case SyntaxKind.DestructorDeclaration:
                    case SyntaxKind.ConstructorDeclaration:
                    case SyntaxKind.MethodDeclaration:
                    case SyntaxKind.OperatorDeclaration:
                    case SyntaxKind.ConversionOperatorDeclaration:

                    case SyntaxKind.PropertyDeclaration:

                    case SyntaxKind.IndexerDeclaration:

                    case SyntaxKind.EventDeclaration:

                    case SyntaxKind.GetAccessorDeclaration:
                    case SyntaxKind.SetAccessorDeclaration:
                    case SyntaxKind.AddAccessorDeclaration:
                    case SyntaxKind.RemoveAccessorDeclaration:

                    case SyntaxKind.Parameter:
                        {
                            this.parentNames.Add( this.nameVisitor.Visit( node ) );
                            break;
                        }
                }

                // Moving to the parent only after the name is recorded is what puts the innermost
                // name first.
                this.DefaultVisit( node );
            }
        }
    }
}

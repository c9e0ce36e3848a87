/*
 * Adds the custom attribute that an AttributeDescription describes to a C# syntax tree and returns
 * the solution with the new tree. AddAttributeAsync finds the node of a code element by its
 * syntax-node identifier. AddAssemblyAttributeAsync instead targets the compilation unit of the
 * one document at a given path. Both pass through AddAttribute, which turns the description into
 * source text, parses it into an attribute list, inserts the list and adds any missing using
 * directives. Every node it creates carries Formatter.Annotation, so the Formatter.Format call
 * that follows reformats those nodes and leaves the rest of the document as it was.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    /// <summary>
    /// Adds a custom attribute to a C# declaration or to the assembly, with the <c>using</c> directives of its
    /// namespaces. Declared in no part (the C# enhancer of 034 calls it, the older C# adapter of 038 calls its
    /// predecessor, which is in no part either): the C# counterpart of 034's <c>VisualBasicAttributeHelper</c>, with
    /// the same entry points and steps.
    /// </summary>
    internal static class CSharpAttributeHelper
    {
        public static SyntaxNode AddAttribute( SyntaxNode oldRoot, SyntaxNode? oldNode, AttributeDescription attribute )
        {
            // If the finder did not locate the element, the tree is returned unchanged and no
            // using directives are added.
            if ( oldNode == null )
            {
                return oldRoot;
            }

            SyntaxNode newRoot;

            if ( oldNode is CompilationUnitSyntax compilationUnit )
            {
                // On the compilation unit the list gets the assembly target, so a description
                // named Foo becomes [assembly: Foo].
                var attributeList = CreateAttributeSyntax( attribute )
                                    .WithTarget( SyntaxFactory.AttributeTargetSpecifier( SyntaxFactory.Token( SyntaxKind.AssemblyKeyword ) ) )
                                    .WithAdditionalAnnotations( Formatter.Annotation );
                newRoot = compilationUnit.AddAttributeLists( attributeList );
            }
            else
            {
                // A field is found by its variable; the attribute goes on the whole declaration.
                if ( oldNode is VariableDeclaratorSyntax && oldNode.Parent?.Parent is BaseFieldDeclarationSyntax field )
                {
                    oldNode = field;
                }

                // Leading trivia (indentation, comments, doc comments) is removed here and put
                // back after the list is added, so it ends up above the attribute rather than
                // between the attribute and the declaration.
                var newNode = oldNode.WithoutLeadingTrivia();
                var attributeList = CreateAttributeSyntax( attribute ).WithAdditionalAnnotations( Formatter.Annotation );

                switch ( newNode )
                {
                    case MemberDeclarationSyntax member:
                        newNode = member.AddAttributeLists( attributeList );
                        break;

                    case AccessorDeclarationSyntax accessor:
                        newNode = accessor.AddAttributeLists( attributeList );
                        break;

                    case ParameterSyntax parameter:
                        newNode = parameter.AddAttributeLists( attributeList );
                        break;

                    // Any other kind of node returns the original root, so nothing is added at
                    // all, not even the using directives.
                    default:
                        return oldRoot;
                }

                newNode = newNode.WithLeadingTrivia( oldNode.GetLeadingTrivia() );
                // oldNode is the whole field declaration when a variable was found, so the
                // replaced node matches the one that received the attribute.
                newRoot = oldRoot.ReplaceNode( oldNode, newNode );
            }

            // Add the using directives of the attribute's namespaces.
            if ( newRoot is CompilationUnitSyntax newCompilationUnit )
            {
                foreach ( var ns in attribute.Imports )
                {
                    // Directives are compared by their name text. Because newCompilationUnit is
                    // reassigned inside the loop, a namespace listed twice in Imports is added
                    // only once.
                    if ( newCompilationUnit.Usings.All( u => u.Name.ToString() != ns ) )
                    {
                        newCompilationUnit = newCompilationUnit.AddUsings(
                            SyntaxFactory.UsingDirective( SyntaxFactory.ParseName( ns ) ).WithAdditionalAnnotations( Formatter.Annotation ) );
                    }
                }

                newRoot = newCompilationUnit;
            }

            return newRoot;
        }

        public static async ValueTask<Solution> AddAttributeAsync( Solution currentSolution, RoslynCodeElement codeElement, AttributeDescription attribute,
                                                                   CancellationToken cancellationToken )
        {
            var currentDocument = currentSolution.GetDocument( codeElement.Document.Id );
            var oldRoot = await currentDocument.GetSyntaxRootAsync( cancellationToken );
            var node = new CSharpSyntaxNodeFinder().Visit( oldRoot, codeElement.SyntaxNodeIdentifier );
            var newRoot = AddAttribute( oldRoot, node, attribute );

            // Only the nodes carrying Formatter.Annotation are reformatted, using the options of
            // the solution's workspace.
            newRoot = Formatter.Format( newRoot, Formatter.Annotation, currentSolution.Workspace, cancellationToken: cancellationToken );

            return currentSolution.WithDocumentSyntaxRoot( currentDocument.Id, newRoot );
        }

        public static async ValueTask<Solution> AddAssemblyAttributeAsync( Solution currentSolution, string targetFilePath, AttributeDescription attribute,
                                                                           CancellationToken cancellationToken )
        {
            // Single throws unless exactly one document has this path, for example when the same
            // file is linked into two projects.
            var documentId = currentSolution.GetDocumentIdsWithFilePath( targetFilePath ).Single();
            var currentDocument = currentSolution.GetDocument( documentId );

            var oldRoot = await currentDocument.GetSyntaxRootAsync( cancellationToken );
            var newRoot = AddAttribute( oldRoot, oldRoot, attribute );

            newRoot = Formatter.Format( newRoot, Formatter.Annotation, currentSolution.Workspace, cancellationToken: cancellationToken );

            return currentSolution.WithDocumentSyntaxRoot( currentDocument.Id, newRoot );
        }

        private static string CreateAttributeSourceCode( AttributeDescription attribute )
        {
            var sb = new StringBuilder();
            sb.Append( attribute.Name );

            // Values are inserted as they are, so they must already be C# expressions; for
            // example, Name Foo, Arguments ["1"] and Properties {X: "2"} give "Foo(1, X = 2)",
            // with positional arguments ahead of named ones as C# requires.
            var arguments = (attribute.Properties ?? ImmutableDictionary<string, string>.Empty)
                .Select( keyValue => string.Format( CultureInfo.InvariantCulture, "{0} = {1}", keyValue.Key, keyValue.Value ) );

            if ( attribute.Arguments is not null )
            {
                arguments = attribute.Arguments.Concat( arguments );
            }

            var arg = arguments.ToArray();

            // With no arguments, the name is written without parentheses.
            if ( arg.Any() )
            {
                sb.Append( '(' );
                sb.Append( string.Join( ", ", arg ) );
                sb.Append( ')' );
            }

            return sb.ToString();
        }

        private static AttributeListSyntax CreateAttributeSyntax( AttributeDescription attribute )
        {
            // The text is parsed as an attribute on a placeholder class, and its first attribute
            // list is taken.
            var attributeList = (AttributeListSyntax) SyntaxFactory.ParseCompilationUnit( "[" + CreateAttributeSourceCode( attribute ) + "] class C {}" )
                                                                   .Members[0].AttributeLists[0];

            // Rebuilding the list from its attributes gives it new brackets and no target, so
            // AddAttribute can still add the assembly target.
            return SyntaxFactory.AttributeList( SyntaxFactory.SeparatedList( attributeList.Attributes ) );
        }
    }
}

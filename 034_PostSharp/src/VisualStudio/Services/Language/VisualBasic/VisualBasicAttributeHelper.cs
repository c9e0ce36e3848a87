/*
 * Inserts a Visual Basic attribute, described by an AttributeDescription, into a Roslyn syntax
 * tree or a solution document, and adds any Imports the attribute lists. The solution-level
 * methods locate the document and pick the target node: the node found by
 * VisualBasicSyntaxNodeFinder, or the compilation unit for assembly attributes. They then call the
 * node-level method and run the formatter over nodes carrying Formatter.Annotation before storing
 * the new root. The node-level method builds the attribute text with CreateAttributeSourceCode.
 * For assembly targets it appends that text to the file; otherwise it parses the text into an
 * AttributeListSyntax and attaches it to the declaration.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AttributeDescriptor = PostSharp.VisualStudio.Services.Language.AttributeDescription;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic;

internal static class VisualBasicAttributeHelper
{
    public static async ValueTask<SyntaxNode> AddAttributeAsync( SyntaxNode oldRoot, SyntaxNode? oldNode, AttributeDescriptor attribute, CancellationToken cancellationToken = default )
    {
        // A null target returns the original root untouched, so no Imports are added either.
        if ( oldNode == null )
        {
            return oldRoot;
        }

        SyntaxNode newRoot;

        if ( oldNode.IsKind( SyntaxKind.CompilationUnit ) )
        {
            // For an assembly, the attribute is not a node, so we have to do a string manipulation.
            string newClassCode = oldRoot.ToFullString() + "\r\n" + CreateAttributeSourceCode( attribute, true );
            // Appending raw text and reparsing produces a brand-new tree. For example, an
            // attribute named Foo with no arguments becomes "<Assembly: Foo>" on a new last line.
            newRoot = await VisualBasicSyntaxTree.ParseText( newClassCode ).GetRootAsync( cancellationToken );
        }
        else
        {
            // Create a node and attach it to the old node.
            var newNode = oldNode.WithoutLeadingTrivia();
            // The annotation lets the later Formatter.Format call reformat only the inserted
            // attribute rather than the whole document.
            var attributeNode = CreateAttributeSyntax( attribute ).WithAdditionalAnnotations( Formatter.Annotation );

            // Each case casts to the syntax class matching the node kind. Kinds that share a
            // class, such as Sub and Function or the four accessor kinds, share a case.
            switch ( oldNode.Kind() )
            {
                case SyntaxKind.SubStatement:
                case SyntaxKind.FunctionStatement:
                    newNode = ( (MethodStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.SubNewStatement:
                    newNode = ( (SubNewStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.InterfaceStatement:
                    newNode = ( (InterfaceStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.DelegateSubStatement:
                case SyntaxKind.DelegateFunctionStatement:
                    newNode = ( (DelegateStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.EnumStatement:
                    newNode = ( (EnumStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.ClassStatement:
                    newNode = ( (ClassStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.ModuleStatement:
                    newNode = ( (ModuleStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.StructureStatement:
                    newNode = ( (StructureStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.Parameter:
                    newNode = ( (ParameterSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.PropertyStatement:
                    newNode = ( (PropertyStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.EventStatement:
                    newNode = ( (EventStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.GetAccessorStatement:
                case SyntaxKind.SetAccessorStatement:
                case SyntaxKind.AddHandlerAccessorStatement:
                case SyntaxKind.RemoveHandlerAccessorStatement:
                    newNode = ( (AccessorStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.OperatorStatement:
                    newNode = ( (OperatorStatementSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                case SyntaxKind.FieldDeclaration:
                    newNode = ( (FieldDeclarationSyntax) newNode ).AddAttributeLists( attributeNode );
                    break;

                // Any other kind is unsupported and returns the original root, skipping the
                // Imports step as well.
                default:
                    return oldRoot;
            }

            // Reattach trivias.
            newNode = newNode.WithLeadingTrivia( oldNode.GetLeadingTrivia() );

            // ReplaceNode only works if oldNode belongs to oldRoot's tree, which the callers
            // guarantee by taking both from the same document.
            newRoot = oldRoot.ReplaceNode( oldNode, newNode );
        }

        // Add imports of namespaces.
        foreach ( var ns in attribute.Imports )
        {
            // The root is re-read on every pass, so an import added in one iteration is visible to
            // the duplicate check in the next. A root that is not a compilation unit skips the
            // import.
            if ( await newRoot.SyntaxTree.GetRootAsync( cancellationToken ) is not CompilationUnitSyntax currentRoot )
            {
                continue;
            }

            // Clauses are compared by their exact source text, so an existing import written with
            // different spacing or as an alias does not count as a match.
            if ( currentRoot.Imports.SelectMany( imports => imports.ImportsClauses.Select( clause => clause.ToString() ) )
                .All( clause => clause != ns ) )
            {
                // The new Imports statement goes after the existing ones. The CRLF keeps it on its
                // own line before formatting runs.
                newRoot = currentRoot.AddImports(
                    SyntaxFactory.ImportsStatement( SyntaxFactory.SeparatedList<ImportsClauseSyntax>(
                            new ImportsClauseSyntax[]
                            {
                                SyntaxFactory.SimpleImportsClause( SyntaxFactory.ParseName( ns ) )
                            } ) )
                        .WithTrailingTrivia( SyntaxFactory.CarriageReturnLineFeed )
                        .WithAdditionalAnnotations( Formatter.Annotation ) );
            }
        }

        return newRoot;
    }

    #region Add Source Attribute

    /// <summary>
    /// If the finder cannot match the identifier, the node is null and the root comes back
    /// unchanged.
    /// </summary>
    public static ValueTask<SyntaxNode> AddAttributeAsync( CompilationUnitSyntax oldRoot, RoslynCodeElement codeElement, AttributeDescriptor attribute, CancellationToken cancellationToken = default )
    {
        VisualBasicSyntaxNodeFinder finder = new();
        var node = finder.Visit( oldRoot, codeElement.SyntaxNodeIdentifier );

        return AddAttributeAsync( oldRoot, node, attribute, cancellationToken );
    }

    public static async ValueTask<Solution> AddAttributeAsync( Solution currentSolution, RoslynCodeElement codeElement, AttributeDescriptor attribute, CancellationToken cancellationToken )
    {
        var currentDocument = currentSolution.GetDocument( codeElement.Document.Id );
        var oldRoot = (CompilationUnitSyntax?) await currentDocument.GetSyntaxRootAsync( cancellationToken );
        var newRoot = await AddAttributeAsync( oldRoot, codeElement, attribute, cancellationToken );

        // Only annotated nodes are reformatted: the attribute list and any added Imports. In the
        // assembly branch, the reparse drops the annotations.
        newRoot = Formatter.Format( newRoot, Formatter.Annotation, currentSolution.Workspace );

        return currentSolution.WithDocumentSyntaxRoot( currentDocument.Id, newRoot );
    }

    public static async ValueTask<Solution> AddAssemblyAttributeAsync( Solution currentSolution, string targetFilePath, AttributeDescriptor attribute, CancellationToken cancellationToken )
    {
        // Single throws unless exactly one document in the solution has this file path.
        var documentId = currentSolution.GetDocumentIdsWithFilePath( targetFilePath ).Single();
        var currentDocument = currentSolution.GetDocument( documentId );

        var oldRoot = (CompilationUnitSyntax?) await currentDocument.GetSyntaxRootAsync( cancellationToken );
        // Passing the root as the target node selects the CompilationUnit branch, which writes an
        // Assembly-qualified attribute.
        var newRoot = await AddAttributeAsync( oldRoot, oldRoot, attribute, cancellationToken );

        newRoot = Formatter.Format( newRoot, Formatter.Annotation, currentSolution.Workspace );

        return currentSolution.WithDocumentSyntaxRoot( currentDocument.Id, newRoot );
    }

    /// <summary>
    /// Builds "&lt;", an optional "Assembly: " prefix, the name, and an optional argument list,
    /// then "&gt;". For example, Name Trace, Arguments ["\"x\""] and Properties {Level: 1} yield
    /// &lt;Trace("x", Level:=1)&gt;.
    /// </summary>
    private static string CreateAttributeSourceCode( AttributeDescriptor attribute, bool forAssembly )
    {
        var sb = new StringBuilder();
        // A name that is a Visual Basic keyword is bracket-escaped, for example [Name], so it
        // parses as an identifier.
        bool isKeyword = VisualBasicKeywords.IsKeyword( attribute.Name );
        sb.Append( '<' );

        if ( forAssembly )
        {
            sb.Append( "Assembly: " );
        }

        if ( isKeyword )
        {
            sb.Append( '[' );
        }

        sb.Append( attribute.Name );

        if ( isKeyword )
        {
            sb.Append( ']' );
        }

        // Named properties use VB's := syntax, formatted with the invariant culture; null
        // Properties are treated as empty.
        var arguments = ( attribute.Properties ?? ImmutableDictionary<string, string>.Empty ).Select( keyValue => string.Format( CultureInfo.InvariantCulture, "{0}:={1}", keyValue.Key, keyValue.Value ) );

        if ( attribute.Arguments is not null )
        {
            // Positional arguments are placed before the named ones, since Visual Basic requires
            // that order.
            arguments = attribute.Arguments.Concat( arguments );
        }

        {
            var arg = arguments.ToArray();


            // With no arguments at all, the parentheses are omitted entirely, giving <Name>.
            if ( arg.Any() )
            {
                sb.Append( '(' );
                sb.Append( string.Join( ", ", arg ) );
                sb.Append( ')' );
            }
        }

        sb.Append( '>' );
        return sb.ToString();
    }

    private static AttributeListSyntax CreateAttributeSyntax( AttributeDescriptor attribute )
    {
        // An attribute parsed with no declaration after it appears as an IncompleteMemberSyntax,
        // the first child of the compilation unit. Its first attribute is taken and wrapped in a
        // fresh single-item list.
        var attribute2 = ( (IncompleteMemberSyntax) VisualBasicSyntaxTree.ParseText( CreateAttributeSourceCode( attribute, false ) ).GetRoot().ChildNodes().First() ).AttributeLists.First().Attributes.First();
        return SyntaxFactory.AttributeList( SyntaxFactory.SeparatedList( new[] { attribute2 } ) );
    }

    #endregion
}

/*
 * Adapts Visual Basic Roslyn syntax to the language-neutral adapter interface used by the rest of
 * the extension. It maps VB syntax kinds to code element kinds, resolves declaring nodes,
 * identifier locations, identifiers and symbols through helpers, and adds attributes through
 * VisualBasicAttributeAdder. The visitors, identifier factory and rewriter factory are static, so
 * every instance shares them. The rewriter factory is filled once in the static constructor, which
 * fixes the rewriter types CreateDocumentRewriter can map. The workspace is resolved lazily and is
 * used only by the FileCodeModel overload of AddAttribute.
 */
using System;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters.VisualBasic;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic
{

    [Immutable]
    internal class VisualBasicLanguageAdapter : IRoslynLanguageAdapter
    {
        /// <summary>
        /// Matches compiler-generated backing field names such as "_Name",
        /// capturing "Name" as the property group.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex(@"^_(?<property>\w+)");
        private static readonly VisualBasicDeclaringNodeVisitor declaringNodeVisitor = new VisualBasicDeclaringNodeVisitor();
        private static readonly VisualBasicIdentifierLocationVisitor identifierLocationVisitor = new VisualBasicIdentifierLocationVisitor();
        private static readonly VisualBasicSyntaxNodeIdentifierFactory syntaxNodeIdentificationFactory = new VisualBasicSyntaxNodeIdentifierFactory();
        /// <summary>
        /// Assigned and populated in the static constructor, so registration is complete before any
        /// instance can ask for a rewriter.
        /// </summary>
        private static readonly QuickActionRuleRewriterFactory rewriterFactory;

        /// <summary>
        /// Marked as a reference rather than a child, so the [Immutable] guarantee on the class
        /// does not extend into the workspace object graph.
        /// </summary>
        [Reference] private readonly Lazy<VisualStudioWorkspace> workspace;

        static VisualBasicLanguageAdapter()
        {
            rewriterFactory = new QuickActionRuleRewriterFactory();
            // IChildFieldTypeRewriter is the only interface registered here, so it is the one
            // rewriter type this adapter maps to a Visual Basic implementation.
            rewriterFactory.Register<IChildFieldTypeRewriter>(c => new VisualBasicChildFieldTypeRewriter(c));
        }

        /// <summary>
        /// Leaves workspace null, so an instance built this way must not call the FileCodeModel
        /// overload of AddAttribute, which dereferences it.
        /// </summary>
        public VisualBasicLanguageAdapter()
        {
        }

        public VisualBasicLanguageAdapter( Lazy<VisualStudioWorkspace> workspace )
        {
            this.workspace = workspace;
        }

        public ICodeLocator CodeLocator
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsCaseSensitive
        {
            // Visual Basic identifiers are case-insensitive, so callers comparing names from this
            // language should ignore case.
            get { return false; }
        }

        public string LanguageName
        {
            get { return "Visual Basic"; }
        }

        public string LanguageGuid
        {
            get { return "B5E9BD33-6D3E-4B5D-925E-8A43B79820B4"; }
        }

        public Guid LibraryGuid
        {
            get { throw new NotImplementedException(); }
        }

        public string SourceCodeFileExtension
        {
            // Given without a leading dot, unlike the suffixes tested in IsGeneratedFile.
            get { return "vb"; }
        }


        public string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options )
        {
            // A new builder is created per call; the name is accumulated into the StringBuilder
            // and returned as one string.
            VisualBasicClassViewNameBuilder builder = new VisualBasicClassViewNameBuilder();
            System.Text.StringBuilder result = new System.Text.StringBuilder( );
            builder.BuildClassViewName( result, declaration, options );
            return result.ToString( );
        }


        public bool VisitCodeElement( CodeElement element, ICodeElementVisitor visitor )
        {
            throw new NotImplementedException();
        }


        public SyntaxNode AddAttribute( SyntaxNode oldRoot, SyntaxNode oldNode, AttributeDescription attribute )
        {
            return VisualBasicAttributeAdder.AddAttribute( oldRoot, oldNode, attribute );
        }

        public void AddAttribute( FileCodeModel fileCodeModel, AttributeDescription attribute )
        {
            // Uses the first file name of the project item that owns the code model; reading
            // workspace.Value creates the workspace on first use.
            string filePath = fileCodeModel.Parent.FileNames[0];
            VisualBasicAttributeAdder.AddAttribute(this.workspace.Value, filePath, attribute);
        }

        public void AddAttribute( Workspace workspace, RoslynCodeElement codeElement, AttributeDescription attribute )
        {
            VisualBasicAttributeAdder.AddAttribute(workspace, codeElement, attribute);
        }

        public SyntaxNode GetDeclaringNode( SyntaxNode node )
        {
            return declaringNodeVisitor.Visit( node );
        }

        public Location GetIdentifierLocation( SyntaxNode node )
        {
            return identifierLocationVisitor.Visit( node );
        }

        public void PopulateEnhanceCodeElements( SyntaxNode root, SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, System.Threading.CancellationToken cancellationToken )
        {
            new VisualBasicEnhancedCodeElementsSyntaxWalker( semanticModel, builder, cancellationToken ).Visit(root);
        }

        public SyntaxNodeIdentifier GetIdentifier( SyntaxNode node )
        {
            return syntaxNodeIdentificationFactory.Create( node );
        }

        /// <summary>
        /// A field whose name matches the backing field pattern is shown as a property, so
        /// "_Count" displays as Property rather than Field.
        /// </summary>
        public DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
        {
            // The && short-circuits, so the cast to FieldDeclarationInfo happens only when Kind is
            // Field. The regex is anchored only at the start and needs at least one word character
            // after the underscore: "_x1" matches and becomes Property, while "_" alone or "count"
            // stays Field.
            if (declaration.Kind == DeclarationKind.Field && propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo) declaration).MemberName))
                return DeclarationKind.Property;

            return declaration.Kind;
        }

        public CodeElementKind ToCodeElementKind(SyntaxNode node)
        {
            // Only statement headers are mapped, not their enclosing blocks. A ClassBlock node
            // falls to default and yields Invalid, so callers must pass the ClassStatement.
            // VariableDeclarator covers each name in a multi-variable field declaration. Delegates
            // count as types because VB declares them as single statements.
            switch (node.Kind())
            {
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.SubStatement:
                case SyntaxKind.FunctionStatement:
                case SyntaxKind.SubNewStatement:
                case SyntaxKind.EventStatement:
                case SyntaxKind.OperatorStatement:
                case SyntaxKind.PropertyStatement:
                case SyntaxKind.GetAccessorStatement:
                case SyntaxKind.SetAccessorStatement:
                case SyntaxKind.AddHandlerAccessorStatement:
                case SyntaxKind.RemoveHandlerAccessorStatement:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.VariableDeclarator:
                    return CodeElementKind.Member;

                case SyntaxKind.Parameter:
                    return CodeElementKind.Parameter;

                case SyntaxKind.ModuleStatement:
                case SyntaxKind.StructureStatement:
                case SyntaxKind.InterfaceStatement:
                case SyntaxKind.ClassStatement:
                case SyntaxKind.EnumStatement:
                case SyntaxKind.DelegateSubStatement:
                case SyntaxKind.DelegateFunctionStatement:
                    return CodeElementKind.Type;

                case SyntaxKind.NamespaceStatement:
                    return CodeElementKind.Namespace;

                default:
                    return CodeElementKind.Invalid;
            }
        }

        public bool IsInterface(SyntaxNode node)
        {
            // Only the InterfaceStatement header matches; an InterfaceBlock node returns false.
            return node.IsKind(SyntaxKind.InterfaceStatement);
        }

        public ISymbol ToSymbol(SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            return VisualBasicSyntaxNodeToSymbolConverter.ToSymbol(node, semanticModel, findSymbolInAncestors, cancellationToken);
        }

        public TRewriter CreateDocumentRewriter<TRewriter>( RoslynContext context ) where TRewriter : class, IDocumentRewriter
        {
            // Uses the shared factory built in the static constructor, so only the registered
            // rewriter types have a Visual Basic implementation.
            return rewriterFactory.Create<TRewriter>( context );
        }

        public bool IsGeneratedFile(string filePath)
        {
            // Both suffixes are needed because "Form1.g.i.vb" does not end with ".g.vb". The
            // comparison ignores case, so "Form1.G.VB" also counts as generated.
            return filePath.EndsWith(".g.vb", StringComparison.OrdinalIgnoreCase)
                   || filePath.EndsWith(".g.i.vb", StringComparison.OrdinalIgnoreCase);
        }
    }
}

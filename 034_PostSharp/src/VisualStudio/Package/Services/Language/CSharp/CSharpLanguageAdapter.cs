/*
 * Adapts C# to a Roslyn-based language service. It reports fixed language facts (case sensitivity,
 * the "cs" extension, the "C#" name) and hands attribute insertion, tree walking, naming and
 * symbol lookup to C#-specific helpers. The visitors, the identifier factory and the rewriter
 * factory are static, so every instance shares them across calls. The file-code-model AddAttribute
 * overload reads the injected workspace, so it needs an instance built with the workspace
 * constructor.
 */
using System;
using PostSharp.Constraints;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.Language.CSharp;
using System.Threading;
using Microsoft.CodeAnalysis.FindSymbols;
using PostSharp.VisualStudio.Package.Services.QuickAction;
using PostSharp.VisualStudio.Package.Services.QuickAction.Rewriters;
using PostSharp.VisualStudio.Package.Services.QuickAction.Rewriters.CSharp;
using PostSharp.Patterns.Model;
using Microsoft.VisualStudio.LanguageServices;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Package.Services.Language.CSharp
{
    [Immutable]
    internal class CSharpLanguageAdapter : IRoslynLanguageAdapter
    {
        /// <summary>
        /// Matches compiler-generated auto-property backing field names, e.g.
        /// "&lt;Count&gt;k__BackingField". It is not anchored, so the pattern may occur anywhere in
        /// the name.
        /// </summary>
        static readonly Regex propertyBackingFieldRegex = new Regex( @"<(?<property>\w+)>k__BackingField" );
        private static readonly CSharpDeclaringNodeVisitor declaringNodeVisitor = new CSharpDeclaringNodeVisitor();
        private static readonly CSharpIdentifierLocationVisitor identifierlocationVisitor = new CSharpIdentifierLocationVisitor();
        private static readonly CSharpSyntaxNodeIdentifierFactory identificationFactory = new CSharpSyntaxNodeIdentifierFactory();
        /// <summary>
        /// Built once in the static constructor, so its registrations exist before any instance
        /// calls CreateDocumentRewriter.
        /// </summary>
        private static readonly QuickActionRuleRewriterFactory rewriterFactory;

        static CSharpLanguageAdapter()
        {
            rewriterFactory = new QuickActionRuleRewriterFactory();
            // Requests for IChildFieldTypeRewriter get a new CSharpChildFieldTypeRewriter built
            // from the context passed to Create.
            rewriterFactory.Register<IChildFieldTypeRewriter>( context => new CSharpChildFieldTypeRewriter( context ) );
        }

        /// <summary>
        /// Lazy, so the Visual Studio workspace is resolved only when the file-code-model
        /// AddAttribute overload first reads Value.
        /// </summary>
        [Reference]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        public CSharpLanguageAdapter()
        {
        }

        public CSharpLanguageAdapter( Lazy<VisualStudioWorkspace> workspace )
        {
            this.workspace = workspace;
        }

        public PostSharp.VisualStudio.Services.Language.ICodeLocator CodeLocator
        {
            get { throw new NotImplementedException(); }
        }

        public bool VisitCodeElement( CodeElement element, PostSharp.VisualStudio.Services.Language.ICodeElementVisitor visitor )
        {
            throw new NotImplementedException();
        }

        public bool IsCaseSensitive
        {
            get { return true; }
        }

        public string SourceCodeFileExtension
        {
            get { return "cs"; }
        }

        public string LanguageName
        {
            get
            {
                return "C#";
            }
        }

        public Guid LibraryGuid
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string LanguageGuid
        {
            get
            {
                return "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4";
            }
        }

        public void AddAttribute( FileCodeModel fileCodeModel, AttributeDescription attribute )
        {
            // Takes the path of the project item behind the code model and performs the edit
            // through the Roslyn workspace rather than through EnvDTE.
            var file = fileCodeModel.Parent.FileNames[0];
            CSharpAttributeAdder.AddAttribute( workspace.Value, file, attribute );
        }

        public void AddAttribute( Microsoft.CodeAnalysis.Workspace workspace, RoslynCodeElement codeElement, AttributeDescription attribute )
        {
            CSharpAttributeAdder.AddAttribute( workspace, codeElement, attribute );
        }

        /// <summary>
        /// Roslyn trees are immutable, so callers must keep the returned root. The root passed in
        /// is left unchanged.
        /// </summary>
        public SyntaxNode AddAttribute( SyntaxNode root, SyntaxNode targetNode, AttributeDescription attribute )
        {
            return CSharpAttributeAdder.AddAttribute( root, targetNode, attribute );
        }


        public void PopulateEnhanceCodeElements( SyntaxNode root, SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken )
        {
            // A new walker is built for each call with the semantic model, builder and token.
            // Visiting the root adds the entries it finds to the builder.
            new CSharpEnhancedCodeElementsSyntaxWalker( semanticModel, builder, cancellationToken ).Visit( root );
        }

        public string GetClassViewName( DeclarationInfo declaration, PostSharp.VisualStudio.Services.Language.ClassViewNameOptions options )
        {
            // Fresh builder and StringBuilder per call, so concurrent calls share no buffer.
            var builder = new PostSharp.VisualStudio.Services.Language.CSharp.CSharpClassViewNameBuilder();
            var sb = new System.Text.StringBuilder();
            builder.BuildClassViewName( sb, declaration, options );

            return sb.ToString();
        }

        public SyntaxNode GetDeclaringNode( SyntaxNode node )
        {
            return declaringNodeVisitor.Visit( node );
        }

        public SyntaxNodeIdentifier GetIdentifier( SyntaxNode node )
        {
            return identificationFactory.Create( node );
        }

        public Location GetIdentifierLocation( SyntaxNode node )
        {
            return identifierlocationVisitor.Visit( node );
        }

        /// <summary>
        /// Auto-property backing fields are shown as properties. For example, field
        /// "&lt;Name&gt;k__BackingField" becomes Property, while field "name" stays Field.
        /// </summary>
        public DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
        {
            // The cast relies on every declaration of kind Field being a FieldDeclarationInfo. The
            // && keeps it from running for other kinds.
            if ( declaration.Kind == DeclarationKind.Field
                 && propertyBackingFieldRegex.IsMatch( ((FieldDeclarationInfo) declaration).MemberName ) )
            {
                return DeclarationKind.Property;
            }

            return declaration.Kind;
        }

        /// <summary>
        /// Maps C# syntax kinds onto language-neutral categories. Accessors and single variable
        /// declarators count as Member, so nodes inside a property or field declaration still
        /// classify. Any kind not listed, such as a compilation unit or a statement, yields
        /// Unknown.
        /// </summary>
        public CodeElementKind ToCodeElementKind( SyntaxNode node )
        {
            switch ( node.Kind() )
            {
                case SyntaxKind.NamespaceDeclaration:
                    return CodeElementKind.Namespace;

                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                    return CodeElementKind.Type;

                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.EventFieldDeclaration:
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.EventDeclaration:
                case SyntaxKind.IndexerDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                case SyntaxKind.VariableDeclarator:
                    return CodeElementKind.Member;

                case SyntaxKind.Parameter:
                    return CodeElementKind.Parameter;

                default:
                    return CodeElementKind.Unknown;
            }
        }

        public bool IsInterface( SyntaxNode node )
        {
            return node.Kind() == SyntaxKind.InterfaceDeclaration;
        }

        /// <summary>
        /// findSymbolInAncestors is passed unchanged to the converter, which decides how to use it.
        /// </summary>
        public ISymbol ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken = default( CancellationToken ) )
        {
            return CSharpSyntaxNodeToSymbolConverter.ToSymbol( node, semanticModel, findSymbolInAncestors, cancellationToken );
        }

        /// <summary>
        /// Looks up the delegate registered for TRewriter in the shared static factory and invokes
        /// it with the context.
        /// </summary>
        public TRewriter CreateDocumentRewriter<TRewriter>( RoslynContext context )
            where TRewriter : class, IDocumentRewriter
        {
            return rewriterFactory.Create<TRewriter>( context );
        }

        public bool IsGeneratedFile( string filePath )
        {
            // Case-insensitive suffix test. "Form1.g.cs" and "App.G.I.CS" count as generated,
            // while "Form1.cs" does not.
            return filePath.EndsWith( ".g.cs", StringComparison.OrdinalIgnoreCase ) ||
                   filePath.EndsWith( ".g.i.cs", StringComparison.OrdinalIgnoreCase );
        }


    }
}

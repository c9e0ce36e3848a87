/*
 * Gives Roslyn-based tooling the C#-specific answers it needs. It reports fixed language facts
 * such as case sensitivity, file extension, name and GUID, and it hands syntax work to shared
 * static helpers: finding the declaring node, identifiers and their locations, resolving symbols,
 * adding attributes, building class-view names and mapping node kinds. Document rewriters come
 * from one static factory, which the static constructor fills before any instance can ask it for a
 * rewriter. Members that depend on the DTE code model throw NotSupportedException. Only the
 * FileCodeModel overload of AddAttribute reads the lazily created workspace.
 */
using System;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters.CSharp;
using DeclarationInfo = PostSharp.VisualStudio.Model.Code.DeclarationInfo;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp
{
    [Immutable]
    internal class CSharpLanguageAdapter : IRoslynLanguageAdapter
    {
        /// <summary>
        /// Registers the C# child-field-type rewriter so CreateDocumentRewriter can resolve
        /// IChildFieldTypeRewriter. Static field initializers run before this body, so
        /// rewriterFactory is already assigned even though it is declared further down.
        /// </summary>
        static CSharpLanguageAdapter()
        {
            rewriterFactory.Register<IChildFieldTypeRewriter>( context => new CSharpChildFieldTypeRewriter( context ));
        }

        /// <summary>
        /// Stays null when the parameterless constructor is used. Its Value is resolved only when
        /// the FileCodeModel overload of AddAttribute runs, not at construction.
        /// </summary>
        [Reference]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        /// <summary>
        /// Matches compiler-generated backing field names such as "&lt;Count&gt;k__BackingField",
        /// capturing "Count" in the property group. The pattern is not anchored, so the name only
        /// has to contain this shape.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex(@"<(?<property>\w+)>k__BackingField");

        /// <summary>
        /// These helper instances are static, so every adapter instance shares them.
        /// </summary>
        private static readonly CSharpDeclaringNodeVisitor declaringNodeVisitor = new CSharpDeclaringNodeVisitor();
        private static readonly CSharpIdentifierLocationVisitor identifierlocationVisitor = new CSharpIdentifierLocationVisitor();
        private static readonly CSharpSyntaxNodeIdentifierFactory identificationFactory = new CSharpSyntaxNodeIdentifierFactory();

        private static readonly QuickActionRuleRewriterFactory rewriterFactory = new QuickActionRuleRewriterFactory();

        public CSharpLanguageAdapter()
        {
        }

        public CSharpLanguageAdapter( Lazy<VisualStudioWorkspace> workspace )
        {
            this.workspace = workspace;
        }

        #region ILanguageAdapter Members

        /// <summary>
        /// Members that need the DTE code model are unsupported here and throw on any access.
        /// </summary>
        public ICodeLocator CodeLocator => throw new NotSupportedException();

        public bool VisitCodeElement(CodeElement element, ICodeElementVisitor visitor) => throw new NotSupportedException();

        public bool IsCaseSensitive => true;

        /// <inheritdoc />
        public string SourceCodeFileExtension
        {
            get { return "cs"; }
        }

        /// <summary>
        /// Gets the full name of the language.
        /// </summary>
        public string LanguageName
        {
            get { return "C#"; }
        }

        /// <summary>
        /// Gets the GUID of the C# editor library.
        /// </summary>
        public Guid LibraryGuid => throw new NotSupportedException();

        /// <summary>
        /// Gets the GUID of the CSharp language.
        /// </summary>
        public string LanguageGuid
        {
            get { return "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4"; }
        }

        /// <inheritdoc />
        public void AddAttribute( [Required] FileCodeModel fileCodeModel, [Required] AttributeDescription attribute )
        {
            // get file path from FileCodeModel
            var path = fileCodeModel.Parent.FileNames[0];

            // add attribute
            CSharpAttributeAdder.AddAttribute( this.workspace.Value, path, attribute );
        }

        /// <inheritdoc />
        public void AddAttribute([Required] Microsoft.CodeAnalysis.Workspace workspace, [Required] RoslynCodeElement codeElement, [Required] AttributeDescription attribute)
        {
            // Uses the workspace the caller passes in, not the adapter's own lazy workspace.
            CSharpAttributeAdder.AddAttribute( workspace, codeElement, attribute );
        }

        /// <inheritdoc />
        public SyntaxNode AddAttribute( [Required] SyntaxNode root, [Required] SyntaxNode targetNode, [Required] AttributeDescription attribute)
        {
            // Returns the root with the attribute added. The caller must continue with this
            // returned root, because syntax trees are immutable and the one passed in stays
            // unchanged.
            return CSharpAttributeAdder.AddAttribute( root, targetNode, attribute );
        }
        #endregion

        /// <inheritdoc />
        public void PopulateEnhanceCodeElements(SyntaxNode root, SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, System.Threading.CancellationToken cancellationToken)
        {
            // Each call creates a new walker, and its visits fill the builder. The cancellation
            // token goes to the walker so that a long walk can stop early.
            CSharpEnhancedCodeElementsSyntaxWalker walker = new CSharpEnhancedCodeElementsSyntaxWalker(semanticModel, builder, cancellationToken);
            walker.Visit(root);
        }

        /// <inheritdoc />
        public string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options)
        {
            // Builds a fresh builder for each call, and the name text is gathered in the
            // StringBuilder below.
            CSharpClassViewNameBuilder  builder = new CSharpClassViewNameBuilder();

            var stringBuilder = new System.Text.StringBuilder();
            builder.BuildClassViewName(stringBuilder, declaration, options);
            return stringBuilder.ToString();
        }

        /// <inheritdoc />
        public SyntaxNode GetDeclaringNode(SyntaxNode node)
        {
            return declaringNodeVisitor.Visit(node);
        }

        /// <inheritdoc />
        public SyntaxNodeIdentifier GetIdentifier(SyntaxNode node)
        {
            return identificationFactory.Create(node);
        }

        /// <inheritdoc />
        public Location GetIdentifierLocation(SyntaxNode node)
        {
            return identifierlocationVisitor.Visit(node);
        }

        /// <inheritdoc />
        public DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration)
        {
            // backing fields of auto-implemented properties are displayed as properties
            if (declaration.Kind == DeclarationKind.Field
                && propertyBackingFieldRegex.IsMatch(((FieldDeclarationInfo)declaration).MemberName))
            {
                // For example, a field named "<Name>k__BackingField" is shown as a Property, while
                // a field named "name" keeps the Field kind. The cast above assumes that every
                // Field-kind declaration is a FieldDeclarationInfo.
                return DeclarationKind.Property;
            }

            return declaration.Kind;
        }

        /// <inheritdoc />
        public CodeElementKind ToCodeElementKind(SyntaxNode node)
        {
            // Variable declarators, enum members and the accessors of properties and events all
            // count as members. Any kind not listed, such as a statement or an expression, falls
            // through to Other.
            switch (node.Kind())
            {
                case SyntaxKind.VariableDeclarator:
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
                    return CodeElementKind.Member;
                case SyntaxKind.Parameter:
                    return CodeElementKind.Parameter;
                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                    return CodeElementKind.Type;
                case SyntaxKind.NamespaceDeclaration:
                    return CodeElementKind.Namespace;
            }

            return CodeElementKind.Other;
        }

        /// <inheritdoc />
        public bool IsInterface(SyntaxNode node)
        {
            // Only the interface declaration node itself matches. A class that implements an
            // interface does not.
            return node.Kind() == SyntaxKind.InterfaceDeclaration;
        }

        /// <inheritdoc />
        public ISymbol ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, System.Threading.CancellationToken cancellationToken = default )
        {
            return CSharpSyntaxNodeToSymbolConverter.ToSymbol(node, semanticModel, findSymbolInAncestors, cancellationToken);
        }

        /// <inheritdoc />
        public TRewriter CreateDocumentRewriter<TRewriter>(RoslynContext context)
            where TRewriter : class, IDocumentRewriter
        {
            // Only rewriter interfaces registered in the static constructor can be created. Here
            // that is IChildFieldTypeRewriter.
            return rewriterFactory.Create<TRewriter>(context);
        }

        /// <inheritdoc />
        public bool IsGeneratedFile(string filePath)
        {
            // <project path>/Resources/Images.g.cs
            if (filePath.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so "Images.G.CS" also counts as generated.
                return true;
            }

            // <project path>/Resources/Bitmaps.g.i.cs
            if (filePath.EndsWith(".g.i.cs", StringComparison.OrdinalIgnoreCase))
            {
                // A name such as "Bitmaps.g.i.cs" does not end with ".g.cs", so it needs this
                // separate check.
                return true;
            }

            // Every other path returns false, including ones that merely contain ".g." earlier in
            // the name.
            return false;
        }
    }
}

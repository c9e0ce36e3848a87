/*
 * Abstract base for Roslyn-backed language adapters, with no implementation of its own. Each
 * derived adapter must supply the language name and source file extension, and syntax-node queries
 * such as declaring node, identifier, kind and symbol. It must also supply the Class View naming
 * and display kind for declarations, generated-file detection, and the rewriter for a code
 * enhancement spec.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.UI.ClassView;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language
{
    internal abstract class RoslynLanguageAdapter : ILanguageAdapter
    {
        public abstract string LanguageName { get; }

        public abstract string SourceCodeFileExtension { get; }

        public abstract SyntaxNode GetDeclaringNode(SyntaxNode node);

        public abstract Location GetIdentifierLocation(SyntaxNode node);

        /// <summary>
        /// Fills the supplied builder from one syntax tree root and its semantic model rather than
        /// returning a collection.
        /// </summary>
        public abstract void PopulateEnhanceCodeElements(SyntaxNode root, SemanticModel semanticModel,
            RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken);

        public abstract SyntaxNodeIdentifier GetIdentifier(SyntaxNode node);

        public abstract bool HasAutoAccessor(
            IPropertySymbol propertySymbol,
            CancellationToken cancellationToken);

        public abstract CodeElementKind ToCodeElementKind(SyntaxNode node);

        public abstract bool IsInterface(SyntaxNode node);

        public abstract ISymbol ToSymbol(SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors,
            CancellationToken cancellationToken);

        public abstract bool IsGeneratedFile(string filePath);

        public abstract string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options);

        public abstract DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration);

        public abstract ValueTask<ICodeEnhancer> GetRewriterAsync(ICodeEnhancementSpec spec,
            CancellationToken cancellationToken);
    }
}

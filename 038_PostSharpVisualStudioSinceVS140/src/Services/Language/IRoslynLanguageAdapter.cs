/*
 * Declares the Roslyn side of ILanguageAdapter: operations on syntax trees and semantic models
 * that add attributes, map a syntax node to its declaring node, identifier, location, symbol or
 * code element kind, collect enhanced code elements into a builder, and create document rewriters
 * for a RoslynContext.
 */
using System.Threading;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    interface IRoslynLanguageAdapter : ILanguageAdapter
    {
        /// <summary>
        /// Syntax-level overload that returns a SyntaxNode, because Roslyn trees are immutable and
        /// any edit yields a new node instead of changing oldRoot.
        /// </summary>
        SyntaxNode AddAttribute(SyntaxNode oldRoot, SyntaxNode oldNode, AttributeDescription attribute);

        void AddAttribute( Workspace workspace, RoslynCodeElement codeElement, AttributeDescription attribute );

        SyntaxNode GetDeclaringNode(SyntaxNode node);

        Location GetIdentifierLocation(SyntaxNode node);

        void PopulateEnhanceCodeElements(SyntaxNode root, SemanticModel semanticModel,
            RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken);

        SyntaxNodeIdentifier GetIdentifier(SyntaxNode node);

        bool HasAutoAccessor(IPropertySymbol propertySymbol, CancellationToken cancellationToken = default(CancellationToken));

        CodeElementKind ToCodeElementKind(SyntaxNode node);

        bool IsInterface(SyntaxNode node);

        ISymbol ToSymbol(SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Generic factory where the caller names the rewriter type it wants, such as
        /// IChildFieldTypeRewriter, which qualifies because it extends IDocumentRewriter.
        /// </summary>
        TRewriter CreateDocumentRewriter<TRewriter>(RoslynContext context)
            where TRewriter : class, IDocumentRewriter;
    }
}

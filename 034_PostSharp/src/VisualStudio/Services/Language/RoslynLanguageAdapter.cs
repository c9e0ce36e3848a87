using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Code.Rewriting;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Shared.Extensions;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Wraps Roslyn language-specific syntax analysis.
    /// </summary>
    internal abstract class RoslynLanguageAdapter : ILanguageAdapter
    {
        /// <summary>
        /// Determines the identifier category of a node.
        /// </summary>
        public abstract SyntaxNodeIdentifier GetIdentifier(SyntaxNode node);

        /// <summary>
        /// Returns an indication that the document path is one that should never be considered editable by the user
        /// and so, should be either excluded from modification rewriters, or from showing them in the code layers view.
        /// </summary>
        public abstract bool IsGeneratedFile(string filePath);

        /// <summary>
        /// Gets the name of the language (used to check for combined project support).
        /// </summary>
        public abstract string LanguageName { get; }

        /// <summary>
        /// Gets the extension of source code files.
        /// </summary>
        public abstract string SourceCodeFileExtension { get; }

        /// <summary>
        /// Formats a declaration to be shown in the class view.
        /// </summary>
        public abstract string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options );

        /// <summary>
        /// Gets the declaration kind as it appears in the class view.
        /// </summary>
        /// <param name="declaration">Declaration.</param>
        /// <returns>An instance of <see cref="DeclarationKind"/> or compatible with <see cref="DeclarationKind"/>, for instance <see cref="VBDeclarationKind"/>. The value is ignore by the caller if
        /// the declaration is already <see cref="DeclarationKind.Intermediate"/>. For property backing members, return <see cref="DeclarationKind.Field"/>.
        /// To declaration should be ignored in the class view, return <see cref="DeclarationKind.Intermediate"/>.</returns>
        public abstract DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration );

        /// <summary>
        /// Gets the identifier location for use by IIdentifierLocator much like <see cref="ICodeElement"/>.
        /// </summary>
        /// <param name="node">The node the locator is called for.</param>
        /// <returns>A <see cref="Location"/> containing information of given node location in the source code.</returns>
        public abstract Location GetIdentifierLocation(SyntaxNode node);

        /// <summary>
        /// Gets the declaring node only if the member is a 'merged' or 'generated' declaration.
        /// </summary>
        /// <param name="node">The node to check if it is declaring, i.e. all partial class declarations 
        /// in the same project &amp; document.</param>
        /// <returns>A node relating back to the owning node of the entire merged node in that file.</returns>
        public abstract SyntaxNode GetDeclaringNode(SyntaxNode node);

        /// <summary>
        /// Checks if the property symbol is a simple auto property.
        /// </summary>
        /// <param name="propertySymbol">Property Symbol to check.</param>
        /// <param name="cancellationToken">Cancellation for async operation.</param>
        /// <returns>True if property is auto property, false otherwise.</returns>
        public abstract bool HasAutoAccessor( IPropertySymbol propertySymbol, CancellationToken cancellationToken = default );

        /// <summary>
        /// Uses a <see cref="SyntaxNode"/> to return a Symbol dynamically depending on the language.
        /// </summary>
        /// <param name="node">Node to check for and return <see cref="ISymbol"/> from.</param>
        /// <param name="semanticModel">Semantic model used in language probing.</param>
        /// <param name="findSymbolInAncestors">This will probe to ancestors until requesting a namespace or compilation unit declaration for the symbol of the method/constructor/etc.</param>
        /// <param name="cancellationToken">Cancellation token for async operation.</param>
        /// <returns>Found symbol for the declaring code element.</returns>
        public abstract ISymbol ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors = false,
            CancellationToken cancellationToken = default );

        /// <summary>
        /// Converts a <see cref="SyntaxNode"/> to our own <see cref="CodeElementKind"/>.
        /// </summary>
        /// <param name="node">The code element represented by the <see cref="SyntaxNode"/>.</param>
        /// <returns>Returns a <see cref="CodeElementKind"/> that represents the <paramref name="node"/>.</returns>
        public abstract CodeElementKind ToCodeElementKind( SyntaxNode node );

        /// <summary>
        /// Checks if the node is language-specific interface.
        /// </summary>
        /// <param name="node">Node to check.</param>
        /// <returns>True if node is an interface declaration, false otherwise.</returns>
        public abstract bool IsInterface( SyntaxNode node );

        /// <summary>
        /// Gets the IRewriter for the specified code element to enhance code.
        /// </summary>
        /// <param name="spec">Code enhancement spec.</param>
        /// <param name="cancellationToken">Cancellation token for async operation.</param>
        /// <returns>A task that results in <see cref="ICodeEnhancer"/> for given spec.</returns>
        public abstract ValueTask<ICodeEnhancer> GetRewriterAsync(
            ICodeEnhancementSpec spec,
            CancellationToken cancellationToken
        );

        /// <summary>
        /// Populates an immutable array of <see cref="ICodeEnhancementSpec"/> with the necessary information
        /// to perform desired actions.
        /// </summary>
        /// <param name="root">Syntax root.</param>
        /// <param name="semanticModel">The semantic model for the given syntax root.</param>
        /// <param name="builder">Builder in which to save found enhanceable code and it's details.</param>
        /// <param name="cancellationToken">Cancellation for the async operations in this method.</param>
        public abstract void PopulateEnhanceCodeElements(
            SyntaxNode root,
            SemanticModel semanticModel,
            RoslynEnhancedCodeElementsBuilder builder,
            CancellationToken cancellationToken
        );
    }
}

/*
 * Builds RoslynContext objects for quick actions, either directly from a symbol and its document,
 * for a whole project or solution, or from the editor caret. The caret path turns the caret offset
 * into a zero-length Location and finds the innermost syntax node there. It then asks the language
 * adapter for the declaring node and requires the caret to sit on that node's single-line
 * identifier. Only then does it resolve the symbol and build the context. Document overloads first
 * look up related projects, solution and language from the PostSharp workspace. Failed steps trace
 * a short message and return null rather than throwing.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Instances hold only the two [Reference] workspace properties and a static extension table,
    /// so every method works from its arguments and those references.
    /// </summary>
    [Immutable]
    internal class RoslynContextFactory : AsyncInitializedObject, IQuickActionContextFactory, IAsyncInitializedService
    {
        [Reference] private VisualStudioWorkspace RoslynWorkspace { get; set; }

        /// <summary>
        /// Its Solution may be null, and every document lookup here goes through it, so a null
        /// Solution makes each lookup-based overload return null.
        /// </summary>
        [Reference] private IPostSharpWorkspace PostSharpWorkspace { get; set; }

        /// <summary>
        /// Matched against the lower-cased result of Path.GetExtension, so entries must be
        /// lowercase with the leading dot; a project at "App.CSPROJ" yields ".csproj" and matches.
        /// </summary>
        private static readonly string[] supportedProjectFileExtensions = {".csproj", ".vbproj"};

        /// <summary>
        /// Builds a context from symbol, model and node alone, skipping the workspace lookup and
        /// the project-file check that the other symbol overloads apply.
        /// </summary>
        internal static RoslynContext CreateContextNonUI(
            [Required] ISymbol symbol,
            [Required] SemanticModel model,
            [Required] SyntaxNode syntaxNode,
            QuickActionEvaluationCache? cache)
        {
            return new RoslynContext(
                symbol, syntaxNode, model,cache);
        }

        public RoslynContext? CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            QuickActionEvaluationCache? cache)
        {
            // The related projects, solution and language are not passed in here; the private
            // overload looks them up for this document.
            return CreateContextImpl(symbol, syntaxNode, semanticModel, document, cache);
        }

        private RoslynContext? CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            QuickActionEvaluationCache? cache)
        {
            // The null-conditional makes a missing solution and a document unknown to the solution
            // end the same way, with null.
            var documentContextInfo = this.PostSharpWorkspace.Solution?.GetRoslynDocumentContext(document);
            if (documentContextInfo == null)
            {
                TraceUtility.TraceInformation("Cannot get document context.");
                return null;
            }
            
            // Hands the looked-up parts to the overload that applies the project-file check before
            // building the context.
            return this.CreateContextImpl(symbol, syntaxNode, semanticModel, document, documentContextInfo.RelatedProjects, documentContextInfo.Solution, documentContextInfo.Language, cache);
        }

        private RoslynContext? CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            ImmutableList<PsProjectInfo> projects,
            PsSolutionInfo solution,
            string language,
            QuickActionEvaluationCache? cache)
        {
            // Documents whose project has no usable .csproj or .vbproj path get no context at all,
            // not a partial one.
            if (!this.IsDocumentSupported(document))
                return null;

            var context = new RoslynContext(
                symbol,
                syntaxNode,
                semanticModel,
                document,
                projects,
                solution,
                language,
                cache);
            return context;
        }

        /// <summary>
        /// Project-level context: the single project becomes a one-element list, and solution and
        /// language come from the project itself.
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create([Required] PsProjectInfo project)
        {
            return new RoslynContext(
                ImmutableList<PsProjectInfo>.Empty.Add(project),
                project.Solution,
                project.Language);
        }

        /// <summary>
        /// Solution-wide context with no symbol, node or document.
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create([Required] PsSolutionInfo solution)
        {
            return new RoslynContext(solution);
        }

        public RoslynContext? CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            [Required] ImmutableList<PsProjectInfo> projects,
            [Required] PsSolutionInfo solution,
            [Required] string language,
            QuickActionEvaluationCache? cache)
        {
            // Same check as the private overload; the caret path reaches this overload once it has
            // resolved the symbol.
            if (!this.IsDocumentSupported(document))
                return null;

            var context = new RoslynContext(
                symbol,
                syntaxNode,
                semanticModel,
                document,
                projects,
                solution,
                language,
                cache);
            return context;
        }

        /// <summary>
        /// Returns false for an empty path, invalid path characters or another extension, but
        /// throws when the document has no project. The order matters: the empty check keeps
        /// IndexOfAny off a null path, and the character check runs before Path.GetExtension sees
        /// the path.
        /// </summary>
        private bool IsDocumentSupported(Document document)
        {
            if (document.Project == null)
                throw new InvalidOperationException( "Cannot determine if document is supported: document.Project is null" );

            if (string.IsNullOrEmpty(document.Project.FilePath))
                return false;

            if (!IsValidPath( document.Project.FilePath))
                return false;

            var extension = Path.GetExtension( document.Project.FilePath )
                                .ToLower();

            return supportedProjectFileExtensions.Contains(extension);
        }

        private static bool IsValidPath(string fileName)
        {
            // True only when none of the characters from Path.GetInvalidPathChars occur in the
            // name.
            return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        internal bool CanCreateForCurrentCaretPosition(
            IWpfTextView view,
            RoslynDocumentInfo context)
        {
            // A syntax-only pre-check that repeats the caret steps without a semantic model or
            // symbol lookup. It is true only when the caret lies on the identifier of a declaring
            // node. The finally block traces the elapsed time on every exit, including early
            // returns and exceptions.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // TryGetSyntaxRoot does not parse; it fails when the document's tree has not
                // already been computed, and this check then gives false.
                if (!context.RoslynDocument.TryGetSyntaxRoot(out var syntaxRoot))
                {
                    TraceUtility.TraceInformation("  no syntaxRoot");
                    return false;
                }

                Location? caretLocation = GetCaretLocation(view, syntaxRoot.SyntaxTree);
                if (caretLocation == null)
                {
                    TraceUtility.TraceInformation("  no caretLocation");
                    return false;
                }

                var declaringNode = this.GetDeclaringNode(syntaxRoot, caretLocation);
                if (declaringNode == null)
                {
                    TraceUtility.TraceInformation("  no declaringNode");
                    return false;
                }

                Location? identifierLocation = declaringNode.GetIdentifierLocation();
                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return false;
                }

                // The identifier's line span is compared in line/character terms, so the caret
                // must be on the same line as the name.
                if (!IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
                {
                    TraceUtility.TraceInformation("  not inside range");
                    return false;
                }
            }
            finally
            {
                sw.Stop();
                TraceUtility.TraceInformation( "CanCreateForCurrentCaretPosition: {0}", sw.Elapsed );
            }

            return true;
        }

        public async ValueTask<RoslynContext?> CreateForCurrentCaretPositionAsync(
            IWpfTextView view, 
            RoslynDocumentInfo context,
            QuickActionEvaluationCache? cache,
            CancellationToken cancellationToken)
        {
            // Only an already available syntax root is used here, while the semantic model is
            // awaited and may be computed on demand.
            if (!context.RoslynDocument.TryGetSyntaxRoot( out var syntaxRoot))
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return null;
            }

            var semanticModel = await context.RoslynDocument.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Passes the RoslynDocumentInfo itself, selecting the overload that needs no second
            // workspace lookup, and uses the view's own text buffer.
            return this.Create(context, view, view.TextBuffer, semanticModel, syntaxRoot, cache, cancellationToken );
        }

        public RoslynContext? Create(
            Document document,
            ITextView? view,
            ITextBuffer buffer,
            SemanticModel semanticModel,
            SyntaxNode syntaxRoot,
            QuickActionEvaluationCache? cache,
            CancellationToken cancellationToken)
        {
            // Resolves the document to its workspace context, then continues with the
            // RoslynDocumentInfo overload.
            var documentContext = this.PostSharpWorkspace.Solution?.GetRoslynDocumentContext(document);
            if (documentContext == null)
            {
                TraceUtility.TraceInformation("Cannot get document context.");
                return null;
            }

            return this.Create(documentContext, view, buffer, semanticModel, syntaxRoot, cache, cancellationToken);
        }

        public RoslynContext? Create(
            RoslynDocumentInfo context,
            ITextView? view,
            ITextBuffer buffer,
            SemanticModel semanticModel,
            SyntaxNode syntaxRoot,
            QuickActionEvaluationCache? cache,
            CancellationToken cancellationToken)
        {
            if (view == null)
            {
                TraceUtility.TraceInformation("  no view");
                return null;
            }

            if (buffer == null)
            {
                TraceUtility.TraceInformation("  no buffer");
                return null;
            }

            var snapshot = buffer.CurrentSnapshot;
            // An empty snapshot (Length 0) is rejected, since there is no text for the caret to
            // point into.
            if (snapshot == null || snapshot.Length == 0)
            {
                TraceUtility.TraceInformation("  no snapshot");
                return null;
            }

            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return null;
            }

            // The caret location is built against the syntax tree of the root passed in, not
            // against the buffer snapshot.
            Location? caretLocation = this.GetCaretLocation(view, syntaxRoot.SyntaxTree);

            if (caretLocation == null)
            {
                TraceUtility.TraceInformation("  no caretLocation");
                return null;
            }

            return this.Create(context, semanticModel, syntaxRoot,  caretLocation, cache, cancellationToken);
        }

        public RoslynContext? Create(
            Document document,
            SemanticModel semanticModel,
            SyntaxNode syntaxRoot,
            Location caretLocation,
            QuickActionEvaluationCache? cache,
            CancellationToken cancellationToken)
        {
            // Same lookup as the other Document overload, for callers that already hold a caret
            // Location.
            var documentContext = this.PostSharpWorkspace.Solution?.GetRoslynDocumentContext(document);
            if (documentContext == null)
            {
                TraceUtility.TraceInformation("Cannot get document context.");
                return null;
            }

            return this.Create(documentContext, semanticModel, syntaxRoot, caretLocation, cache, cancellationToken);
        }

        public RoslynContext? Create(
            RoslynDocumentInfo documentContext,
            SemanticModel semanticModel,
            SyntaxNode syntaxRoot,
            Location caretLocation,
            QuickActionEvaluationCache? cache,
            CancellationToken cancellationToken)
        {
            // Syntax checks run first; the semantic model is checked and used only after the caret
            // has been matched to an identifier.
            var declaringNode = this.GetDeclaringNode(syntaxRoot, caretLocation);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no declaringNode");
                return null;
            }

            var identifierLocation = declaringNode.GetIdentifierLocation();
            if ( identifierLocation == null )
            {
                TraceUtility.TraceInformation( "  no identifierLocation" );
                return null;
            }

            if ( !IsPositionInsideRange( caretLocation, identifierLocation.GetLineSpan().Span ) )
            {
                TraceUtility.TraceInformation( "  not inside range" );
                return null;
            }

            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Symbol resolution is the only step here that needs the semantic model.
            var declaringSymbol = GetSymbol(semanticModel, declaringNode, cancellationToken);
            if (declaringSymbol == null)
            {
                TraceUtility.TraceInformation("  no declaringSymbol");
                return null;
            }

            // CreateContext applies the project-file check, so null is still possible at this last
            // step.
            return this.CreateContext(
                declaringSymbol,
                declaringNode,
                semanticModel,
                documentContext.RoslynDocument,
                documentContext.RelatedProjects,
                documentContext.Solution,
                documentContext.Language,
                cache);
        }

        private ISymbol? GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode, CancellationToken cancellationToken)
        {
            // The language adapter chosen for the node's language maps the declaring node to its
            // symbol.
            var symbol = declaringNode.GetLanguageAdapter().ToSymbol(declaringNode, semanticModel, false, cancellationToken);

            if (symbol == null)
            {
                TraceUtility.TraceInformation("  no symbol");
                return null;
            }

            return symbol;
        }

        private bool IsPositionInsideRange(Location location, LinePositionSpan range)
        {
            if (location == null)
                return false;

            var locationSpan = location.GetLineSpan().Span;

            if (locationSpan.Start.Line != locationSpan.End.Line)
            {
                TraceUtility.TraceInformation("  multiline position");
                return false;
            }

            if (range.Start.Line != range.End.Line)
            {
                TraceUtility.TraceInformation("  multiline range");
                return false;
            }

            var line = locationSpan.Start.Line;
            var character = locationSpan.Start.Character;

            if (line != range.Start.Line || character < range.Start.Character || character > range.End.Character)
            {
                TraceUtility.TraceInformation( "  caret not inside code element name" );
                return false;
            }

            return true;
        }

        private SyntaxNode? GetDeclaringNode(SyntaxNode syntaxRoot, Location syntaxNodeLocation)
        {
            if (syntaxRoot == null)
            {
                return null;
            }

            if (syntaxNodeLocation == null)
            {
                return null;
            }

            SyntaxNode syntaxNode;
            try
            {
                // With the zero-length caret span, FindNode returns the innermost node containing
                // that position. It throws ArgumentOutOfRangeException when the span lies beyond
                // the root's full span, for example when the buffer holds more text than the tree
                // it is checked against.
                syntaxNode = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan);
            }
            catch (ArgumentOutOfRangeException)
            {
                TraceUtility.TraceInformation("  bufferPosition out of current syntax range");
                return null;
            }

            if (syntaxNode == null)
            {
                TraceUtility.TraceInformation("  no syntaxNode");
                return null;
            }

            // The adapter climbs from the found node to its declaration; a caret outside any
            // declaration the adapter handles yields null.
            var declaringNode = syntaxNode.GetLanguageAdapter().GetDeclaringNode(syntaxNode);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no usable declaring node");
                return null;
            }

            return declaringNode;
        }

        private Location? GetCaretLocation(ITextView view, SyntaxTree syntaxTree)
        {
            if (view == null)
            {
                TraceUtility.TraceInformation( "  no view" );
                return null;
            }

            if (view.Caret == null)
            {
                TraceUtility.TraceInformation("  no caret");
                return null;
            }

            // BufferPosition.Position is a character offset in the view's buffer. It becomes a
            // zero-length span in the given tree as-is, with no mapping between text versions.
            return syntaxTree.GetLocation(new TextSpan(view.Caret.Position.BufferPosition.Position, 0));
        }
    }
}

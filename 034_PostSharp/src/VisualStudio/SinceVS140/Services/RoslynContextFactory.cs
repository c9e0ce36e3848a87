/*
 * Builds RoslynContext objects for quick actions from three sources: a Roslyn symbol, node and
 * semantic model; a Visual Studio hierarchy or solution; or the caret in the active editor. The
 * caret path runs as follows. The DTE active document name is looked up in the document table.
 * That gives the Roslyn document and its syntax root. The caret becomes a zero-length Location,
 * which is widened to a declaring node and accepted only when it falls on that node's one-line
 * identifier. The node is then resolved to a symbol, and the project info is attached. Context
 * creation from a Document returns null unless the project file is .csproj or .vbproj. Most
 * failures trace a reason and return null instead of throwing.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.SinceVS140.Services.Language;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    /// <summary>
    /// Factory for an instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/>
    /// class
    /// </summary>
    [Immutable]
    [Export(typeof(IQuickActionContextFactory))]
    [Export(typeof(RoslynContextFactory))]
    internal partial class RoslynContextFactory : IQuickActionContextFactory
    {
        [Reference]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        /// <summary>
        /// Maps file paths to DocumentInfo; both the Roslyn document path and the DTE
        /// active-document name are looked up here, and a miss yields null.
        /// </summary>
        [Reference]
        private readonly IDocumentTable documentTable;

        /// <summary>
        /// Read only when a context is created from an IVsHierarchy.
        /// </summary>
        [Reference]
        private readonly IQuickActionContextProjectTable projectTable;

        /// <summary>
        /// Source of the active document for the caret-based methods; resolved once in the
        /// constructor.
        /// </summary>
        [Reference]
        private readonly EnvDTE.DTE dte;

        /// <summary>
        /// Compared against an extension that IsDocumentSupported lowercases first, so entries must
        /// stay lowercase.
        /// </summary>
        private static readonly string[] supportedProjectFileExtensions;

        static RoslynContextFactory()
        {
            supportedProjectFileExtensions = new[] { ".csproj", ".vbproj" };
        }

        protected RoslynContextFactory(Lazy<VisualStudioWorkspace> workspace, IDocumentTable documentTable, IQuickActionContextProjectTable projectTable)
        {
            this.workspace = workspace;
            this.documentTable = documentTable;
            this.projectTable = projectTable;
            // The `as` cast leaves this field null when the global provider returns nothing or
            // something that is not EnvDTE.DTE.
            dte = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(EnvDTE._DTE)) as EnvDTE.DTE;
        }

        /// <summary>
        /// Create an instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class
        /// </summary>
        /// <param name="symbol">Identifier of the context on the current code line</param>
        /// <param name="model">Documents semantic model</param>
        /// <param name="syntaxNode">Identifier of the declaring node in the syntax tree</param>
        /// <param name="cache">Cache for values calculated in the evaluation of quick actions and their states</param>
        /// <returns>New instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class</returns>
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SemanticModel model,
            [Required] SyntaxNode syntaxNode,
            QuickActionEvaluationCache cache)
        {
            // Unlike the Document-based overloads, this path does no project-file check and
            // attaches no project info.
            RoslynContext context = new RoslynContextImpl(symbol, model, syntaxNode, cache);

            return context;
        }

        /// <summary>
        /// Same construction as the public overload above.
        /// </summary>
        internal RoslynContext CreateContextNonUI(
            [Required] ISymbol symbol,
            [Required] SemanticModel model,
            [Required] SyntaxNode syntaxNode,
            QuickActionEvaluationCache cache)
        {
            RoslynContext context = new RoslynContextImpl(symbol, model, syntaxNode, cache);

            return context;
        }

        /// <summary>
        /// Create an instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class
        /// </summary>
        /// <param name="symbol">Identifier of the context on the current code line</param>
        /// <param name="syntaxNode">Identifier of the declaring node in the syntax tree</param>
        /// <param name="model">Documents semantic model</param>
        /// <param name="document">Document on which the context is changing (observable document)</param>
        /// <returns>New instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class</returns>
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel model,
            [Required] Document document)
        {
            // Passes a null cache, so the context is built without a QuickActionEvaluationCache.
            return this.CreateContextImpl(symbol, syntaxNode, model, document, null);
        }

        /// <summary>
        /// Create an instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class
        /// </summary>
        /// <param name="symbol">Identifier of the context on the current code line</param>
        /// <param name="syntaxNode">Identifier of the declaring node in the syntax tree</param>
        /// <param name="semanticModel">Documents semantic model</param>
        /// <param name="document">Document on which the context is changing (observable document)</param>
        /// <param name="cache">Cache for values calculated in the evaluation of quick actions and their states</param>
        /// <returns>New instance of the <see cref="RoslynContextFactory.RoslynContextImpl"/> class</returns>
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            QuickActionEvaluationCache cache)
        {
            return this.CreateContextImpl(symbol, syntaxNode, semanticModel, document, cache);
        }

        public DocumentInfo GetDocumentInfo(Document document)
        {
            // Keyed by the document's file path; documents not registered in the table give null.
            return documentTable.GetDocumentInfo(document.FilePath);
        }

        private RoslynContext CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            QuickActionEvaluationCache cache)
        {
            try
            {
                // Project info comes from the document table entry, so documents absent from the
                // table never get a context.
                var documentInfo = GetDocumentInfo(document);
                if (documentInfo == null)
                {
                    TraceUtility.TraceInformation("Cannot get document info.");
                    return null;
                }

                return this.CreateContextImpl(symbol, syntaxNode, semanticModel, document, documentInfo.ProjectInfo, cache);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        private RoslynContext CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            ProjectInfo projectInfo,
            QuickActionEvaluationCache cache)
        {
            try
            {
                // Returns null rather than throwing when the project file is missing, malformed or
                // not a C#/VB project; it throws only when document.Project is null.
                if (!this.IsDocumentSupported(document))
                {
                    return null;
                }

                RoslynContext context = new RoslynContextImpl(symbol, syntaxNode, semanticModel, document, projectInfo, cache);
                return context;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Create an instance of the <see cref="RoslynContext"/> class
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create([Required] IVsHierarchy hierarchy)
        {
            // A hierarchy with no entry in the project table produces no context, and the
            // interface caller receives null.
            if (!QuickActionContextFactoryHelpers.TryGetProjectInfo(hierarchy, this.projectTable, out var projectInfo))
            {
                return null;
            }
            return new RoslynContextImpl(projectInfo);
        }

        /// <summary>
        /// Create an instance of the <see cref="RoslynContext"/> class
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create([Required] global::EnvDTE.Solution solution)
        {
            // No validation is applied; the context is built directly from the DTE solution.
            var context = new RoslynContextImpl(solution);
            return context;
        }

        public RoslynContext CreateContext(ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, ProjectInfo projectInfo, QuickActionEvaluationCache cache)
        {
            // Applies the same project-file filter as the private six-argument path;
            // Create(document, semanticModel, ...) ends here.
            if (!IsDocumentSupported(document))
            {
                return null;
            }
            return new RoslynContextImpl(symbol, syntaxNode, semanticModel, document, projectInfo, cache);
        }

        private bool IsDocumentSupported(Document document)
        {
            // A null Project is treated as a caller error and raises InvalidOperationException,
            // unlike the other checks, which return false.
            if (document.Project == null)
            {
                throw new InvalidOperationException("Cannot determine if document is supported: document.Project is null");
            }
            if (string.IsNullOrEmpty(document.Project.FilePath))
            {
                return false;
            }
            // Checked before Path.GetExtension so that a path with invalid characters is rejected
            // as unsupported instead of being passed to the extension lookup.
            if (!IsValidPath(document.Project.FilePath))
            {
                return false;
            }
            // Example: "C:\src\App.CSPROJ" gives ".csproj" and is supported; "Lib.fsproj" gives
            // ".fsproj" and is not; a path without an extension gives "" and is not.
            var extension = Path.GetExtension(document.Project.FilePath).ToLower();
            return supportedProjectFileExtensions.Contains(extension);
        }

        private static bool IsValidPath(string fileName)
        {
            // True when no character from Path.GetInvalidPathChars occurs anywhere in the string.
            return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        /// <summary>
        /// Synchronous pre-check that mirrors the caret path of CreateForCurrentCaretPosition, but
        /// it never builds a semantic model or symbol. A true result therefore does not guarantee
        /// that a context will be created.
        /// </summary>
        internal bool CanCreateForCurrentCaretPosition()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var documentInfo = GetActiveDocumentInfo();
                if (documentInfo == null)
                {
                    TraceUtility.TraceInformation("  no documentInfo");
                    return false;
                }

                // Uses only an already-available syntax tree (see GetSyntaxRoot), so this returns
                // false when the tree has not been parsed yet.
                var syntaxRoot = GetSyntaxRoot(documentInfo);
                if (syntaxRoot == null)
                {
                    TraceUtility.TraceInformation("  no syntaxRoot");
                    return false;
                }

                // The caret is read from the document's own WPF text view and mapped into
                // positions of this syntax tree.
                var caretLocation = GetCaretLocation(documentInfo.WpfTextView.Value, syntaxRoot.SyntaxTree);
                if (caretLocation == null)
                {
                    TraceUtility.TraceInformation("  no caretLocation");
                    return false;
                }

                var declaringNode = GetDeclaringNode(syntaxRoot, caretLocation);
                if (declaringNode == null)
                {
                    TraceUtility.TraceInformation("  no declaringNode");
                    return false;
                }

                var identifierLocation = declaringNode.GetIdentifierLocation();
                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return false;
                }

                if (!IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
                {
                    TraceUtility.TraceInformation("  not inside range");
                    return false;
                }
            }
            finally
            {
                // The finally block runs on every early return as well, so the elapsed time is
                // traced for every call.
                sw.Stop();
                TraceUtility.TraceInformation("CanCreateForCurrentCaretPosition: {0}", sw.Elapsed);
            }

            return true;
        }

        /// <summary>
        /// Asynchronous counterpart of the pre-check: it awaits the syntax root and semantic model,
        /// so it can parse and bind as needed and honours cancellation, then delegates to Create
        /// with the view and buffer.
        /// </summary>
        public async Task<RoslynContext> CreateForCurrentCaretPosition(QuickActionEvaluationCache cache, CancellationToken cancellationToken)
        {
            var documentInfo = GetActiveDocumentInfo();
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                return null;
            }

            var document = GetRoslynDocument(documentInfo);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                return null;
            }

            var syntaxRoot = await document.GetSyntaxRootAsync(cancellationToken);
            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return null;
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Passing documentInfo lets the final Create step skip the second document-table
            // lookup.
            return Create(document, documentInfo.WpfTextView.Value, documentInfo.TextBuffer.Value, semanticModel, syntaxRoot, cache, documentInfo);
        }

        /// <summary>
        /// Validates the editor objects, turns the caret into a Location, then hands off to the
        /// Location-based Create.
        /// </summary>
        public RoslynContext Create(Document document, ITextView view, ITextBuffer buffer, SemanticModel semanticModel, SyntaxNode syntaxRoot, QuickActionEvaluationCache cache, DocumentInfo documentInfo = null)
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

            var currentSnapshot = buffer.CurrentSnapshot;
            // An empty buffer counts as having no content to act on, so a zero-length snapshot
            // returns null before the caret is examined.
            if (currentSnapshot == null || currentSnapshot.Length == 0)
            {
                TraceUtility.TraceInformation("  no snapshot");
                return null;
            }

            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return null;
            }

            var caretLocation = GetCaretLocation(view, syntaxRoot.SyntaxTree);
            if (caretLocation == null)
            {
                TraceUtility.TraceInformation("  no caretLocation");
                return null;
            }

            return Create(document, semanticModel, syntaxRoot, caretLocation, cache, documentInfo);
        }

        /// <summary>
        /// Resolves the symbol under a given caret location. The steps run in order: declaring
        /// node, identifier span, caret-in-span test, symbol, document info. Cheap syntax checks
        /// run before semantic resolution, and each missing piece short-circuits to null.
        /// </summary>
        public RoslynContext Create(Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache cache, DocumentInfo documentInfo = null)
        {
            var declaringNode = GetDeclaringNode(syntaxRoot, caretLocation);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no declaringNode");
                return null;
            }

            var identifierLocation = declaringNode.GetIdentifierLocation();
            if (identifierLocation == null)
            {
                TraceUtility.TraceInformation("  no identifierLocation");
                return null;
            }

            // The caret must be on the declared element's name; a caret elsewhere inside a method
            // body, for example, yields no context.
            if (!IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
            {
                TraceUtility.TraceInformation("  not inside range");
                return null;
            }

            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            var declaringSymbol = GetSymbol(semanticModel, declaringNode);
            if (declaringSymbol == null)
            {
                TraceUtility.TraceInformation("  no declaringSymbol");
                return null;
            }

            if (document == null)
            {
                TraceUtility.TraceInformation("  no document");
                return null;
            }

            if (documentInfo == null)
                documentInfo = this.GetDocumentInfo(document);
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no document info");
                return null;
            }

            // Final creation goes through the public CreateContext, so the .csproj/.vbproj filter
            // is still applied here.
            return this.CreateContext(declaringSymbol, declaringNode, semanticModel, document, documentInfo.ProjectInfo, cache);
        }

        private DocumentInfo GetActiveDocumentInfo()
        {
            // An empty or missing active-document name means no editor document is active; the
            // lookup below then uses the DTE's ActiveDocument.FullName.
            if (string.IsNullOrEmpty(dte.GetActiveDocumentFullName()))
            {
                TraceUtility.TraceInformation("Cannot retrieve active document FullName");
                return null;
            }

            var documentInfo = documentTable.GetDocumentInfo(dte.ActiveDocument.FullName);
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", dte.ActiveDocument.FullName);
                return null;
            }

            return documentInfo;
        }

        /// <summary>
        /// Shared by the synchronous pre-check; it never forces parsing.
        /// </summary>
        private SyntaxNode GetSyntaxRoot(DocumentInfo documentInfo)
        {
            var document = GetRoslynDocument(documentInfo);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no Roslyn document");
                return null;
            }

            // TryGetSyntaxRoot succeeds only when the root is already available, so a document
            // that has not been parsed yet gives null here.
            if (!document.TryGetSyntaxRoot(out var syntaxRoot))
            {
                TraceUtility.TraceInformation("  no syntax root");
                return null;
            }

            return syntaxRoot;
        }

        private ISymbol GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode)
        {
            // The language adapter is chosen from the node itself, so C# and VB nodes are resolved
            // by their respective adapters.
            var symbol = RoslynLanguageAdapterFactory.Create(declaringNode).ToSymbol(declaringNode, semanticModel, false, default(CancellationToken));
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
            {
                return false;
            }

            var lineSpan = location.GetLineSpan().Span;

            // Is the line position is NOT within a single line?
            if (lineSpan.Start.Line != lineSpan.End.Line)
            {
                TraceUtility.TraceInformation("  multiline position");
                return false;
            }

            // Is the close range NOT within a single line?
            if (range.Start.Line != range.End.Line)
            {
                TraceUtility.TraceInformation("  multiline range");
                return false;
            }

            var line = lineSpan.Start.Line;
            var pos = lineSpan.Start.Character;
            if (line != range.Start.Line || pos < range.Start.Character || pos > range.End.Character)
            {
                TraceUtility.TraceInformation("  caret not inside code element name");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps a location to the declaration that encloses it, via the language adapter, after
        /// finding the syntax node at that span.
        /// </summary>
        private SyntaxNode GetDeclaringNode(SyntaxNode syntaxRoot, Location syntaxNodeLocation)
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
                // With a zero-length caret span and getInnermostNodeForTie false, FindNode returns
                // the outermost node when several nodes share that span.
                syntaxNode = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan, findInsideTrivia: false, getInnermostNodeForTie: false);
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

            // The found node may be a token-level or inner node; the adapter walks it to the
            // declaration whose identifier is then tested against the caret.
            var declaringNode = RoslynLanguageAdapterFactory.Create(syntaxNode).GetDeclaringNode(syntaxNode);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no usable declaring node");
                return null;
            }

            return declaringNode;
        }

        /// <summary>
        /// Converts the view's caret into a zero-length Location in the given tree. The buffer
        /// offset is used as is, so the view's buffer and the tree are assumed to describe the same
        /// text.
        /// </summary>
        private Location GetCaretLocation(ITextView view, SyntaxTree syntaxTree)
        {
            if (view == null)
            {
                TraceUtility.TraceInformation("  no view");
                return null;
            }

            if (view.Caret == null)
            {
                TraceUtility.TraceInformation("  no caret");
                return null;
            }

            // A zero-length TextSpan at the caret offset; for a caret at offset 120 this gives the
            // span [120,120).
            return syntaxTree.GetLocation(new TextSpan(view.Caret.Position.BufferPosition.Position, 0));
        }

        /// <summary>
        /// An implementation of the <see cref="RoslynContext"/> class
        /// </summary>
        [Immutable]
        private partial class RoslynContextImpl : RoslynContext
        {
        }
    }
}

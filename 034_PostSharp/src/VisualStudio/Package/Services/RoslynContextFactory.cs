/*
 * Builds RoslynContext objects that bind a Roslyn symbol, its declaring syntax node, semantic
 * model, document and Visual Studio project hierarchy together for quick actions. Callers either
 * pass these pieces in directly, or ask for a context at the editor caret. In that case the active
 * DTE document is looked up in the document table, its Roslyn document, syntax root and semantic
 * model are fetched, and the caret becomes a zero-width Location. The declaring node around the
 * caret is then resolved through a language adapter. A context is produced only when the caret
 * sits on that node's single-line identifier and the project file is a .csproj or .vbproj with a
 * valid path; otherwise null is returned and the failing step is traced. The class is exported
 * through MEF both as itself and as IQuickActionContextFactory, and keeps only readonly references
 * set in the constructor.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using Document = Microsoft.CodeAnalysis.Document;
using Solution = EnvDTE.Solution;
using Project = EnvDTE.Project;

namespace PostSharp.VisualStudio.Package.Services
{
    [Export(typeof(RoslynContextFactory))]
    [Export(typeof(IQuickActionContextFactory))]
    [Immutable]
    internal partial class RoslynContextFactory : IQuickActionContextFactory
    {
        /// <summary>
        /// Fallback source of hierarchies, keyed by Roslyn project id, used when the document table
        /// has no entry for a file.
        /// </summary>
        [Reference] readonly VisualStudioWorkspace workspace;
        /// <summary>
        /// Maps file paths to DocumentInfo, which carries the hierarchy, WPF text view and text
        /// buffer used by the caret-based paths.
        /// </summary>
        [Reference] readonly IDocumentTable documentTable;
        /// <summary>
        /// Source of the active document for caret-based creation; the `as` cast leaves it null if
        /// the global service is not a DTE.
        /// </summary>
        [Reference] readonly DTE dte;

        /// <summary>
        /// Compared against the project file extension after it has been lowercased, so the entries
        /// must stay lowercase.
        /// </summary>
        static readonly string[] supportedProjectFileExtensions = new[]
        {
            ".csproj",
            ".vbproj"
        };


        /// <summary>
        /// The DTE is not injected but pulled from the global service provider, so this constructor
        /// depends on that provider already being available.
        /// </summary>
        protected RoslynContextFactory(VisualStudioWorkspace workspace, IDocumentTable documentTable)
        {
            this.workspace = workspace;
            this.documentTable = documentTable;
            this.dte = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof (_DTE)) as DTE;
        }

        /// <summary>
        /// Builds a context straight from the given pieces, with no document, no hierarchy lookup
        /// and no project-support check.
        /// </summary>
        [DebuggerStepThrough]
        public RoslynContext CreateContext([Required] ISymbol symbol, [Required] SemanticModel model, [Required] SyntaxNode syntaxNode, QuickActionEvaluationCache cache)
        {
            return new RoslynContextImpl(symbol, model, syntaxNode, cache);
        }

        /// <summary>
        /// Same construction as the public overload above, without the DebuggerStepThrough
        /// attribute.
        /// </summary>
        internal RoslynContext CreateContextNonUI([Required] ISymbol symbol, [Required] SemanticModel model, [Required] SyntaxNode syntaxNode, QuickActionEvaluationCache cache)
        {
            return new RoslynContextImpl(symbol, model, syntaxNode, cache);
        }

        /// <summary>
        /// Delegates with a null cache; returns null when no hierarchy is found or the project is
        /// unsupported.
        /// </summary>
        [DebuggerStepThrough]
        public RoslynContext CreateContext([Required] ISymbol symbol, [Required] SyntaxNode syntaxNode, [Required] SemanticModel model, [Required] Document document)
        {
            return CreateContextImpl(symbol, syntaxNode, model, document, null);
        }

        [DebuggerStepThrough]
        public RoslynContext CreateContext([Required] ISymbol symbol, [Required] SyntaxNode syntaxNode, [Required] SemanticModel semanticModel, [Required] Document document, QuickActionEvaluationCache cache)
        {
            return CreateContextImpl(symbol, syntaxNode, semanticModel, document, cache);
        }

        [DebuggerStepThrough]
        public RoslynContext CreateContext([Required] ISymbol symbol, [Required] SyntaxNode syntaxNode, [Required] SemanticModel semanticModel, [Required] Document document, [Required] IVsHierarchy hierarchy, QuickActionEvaluationCache cache)
        {
            return CreateContextImpl(symbol, syntaxNode, semanticModel, document, hierarchy, cache);
        }

        /// <summary>
        /// Prefers the hierarchy recorded in the document table for this file path and falls back
        /// to the workspace's hierarchy for the document's project; either source may yield null.
        /// </summary>
        [DebuggerStepThrough]
        public IVsHierarchy GetHierarchy(Document document)
        {
            DocumentInfo documentInfo = this.documentTable.GetDocumentInfo(document.FilePath);
            if (documentInfo != null)
            {
                return documentInfo.VsHierarchy;
            }
            else
            {
                return workspace.GetHierarchy(document.Project.Id);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no hierarchy exists; any exception is reported
        /// and then rethrown, so callers still see it.
        /// </summary>
        RoslynContext CreateContextImpl(ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, QuickActionEvaluationCache cache)
        {
            try
            {
                IVsHierarchy hierarchy = GetHierarchy(document);
                if (hierarchy == null) return null;

                return CreateContextImpl(symbol, syntaxNode, semanticModel, document, hierarchy, cache);
            }
            catch (Exception e)
            {
                ExceptionHandler.Report(e);
                throw;
            }
        }

        /// <summary>
        /// Only documents whose project passes IsDocumentSupported get a context; other documents
        /// yield null.
        /// </summary>
        RoslynContext CreateContextImpl(ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, IVsHierarchy hierarchy, QuickActionEvaluationCache cache)
        {
            try
            {
                return IsDocumentSupported(document) ? new RoslynContextImpl(symbol, syntaxNode, semanticModel, document, hierarchy, cache) : null;
            }
            catch (Exception e)
            {
                ExceptionHandler.Report(e);
                throw;
            }
        }
        [Immutable]
        private partial class RoslynContextImpl : RoslynContext
        { }

        /// <summary>
        /// These two create project-level and solution-level contexts that carry no symbol or
        /// syntax node.
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create([Required] IVsHierarchy hierarchy) { return new RoslynContextImpl(hierarchy); }
        QuickActionContext IQuickActionContextFactory.Create([Required] Solution solution) { return new RoslynContextImpl(solution); }

        /// <summary>
        /// Unlike the other document overloads, this one has no try/catch, so exceptions propagate
        /// without being passed to ExceptionHandler.
        /// </summary>
        public RoslynContext CreateContext(ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, IVsHierarchy hierarchy, ImmutableList<Project> targetProjects, Solution dteSolution, QuickActionEvaluationCache cache)
        {
            return IsDocumentSupported(document) ? new RoslynContextImpl(symbol, syntaxNode, semanticModel, document, hierarchy, targetProjects, dteSolution, cache) : null;
        }

        /// <summary>
        /// Decides support purely from the owning project's file path. It throws if the project is
        /// missing, and returns false for an empty path or one with invalid path characters.
        /// </summary>
        bool IsDocumentSupported(Document document)
        {
            if (document.Project == null)
            {
                throw new InvalidOperationException("Cannot determine if document is supported: document.Project is null");
            }

            if (string.IsNullOrEmpty(document.Project.FilePath))
                return false;

            if (!IsValidPath(document.Project.FilePath))
                return false;

            // Example: "C:\src\App.CSPROJ" gives ".CSPROJ", lowered to ".csproj", which is
            // supported; "Lib.fsproj" gives ".fsproj" and is rejected.
            string fileExtension = Path.GetExtension(document.Project.FilePath).ToLower();
            return supportedProjectFileExtensions.Contains(fileExtension);
        }

        /// <summary>
        /// Only checks for characters the platform forbids in paths; it does not check that the
        /// file exists.
        /// </summary>
        private static bool IsValidPath(string fileName)
        {
            return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        /// <summary>
        /// Cheap synchronous pre-check that mirrors the caret checks of Create. It uses
        /// TryGetSyntaxRoot, so it answers false when no parsed tree is ready yet. It never
        /// resolves a semantic model or symbol, so true does not guarantee that
        /// CreateForCurrentCaretPosition returns a context.
        /// </summary>
        internal bool CanCreateForCurrentCaretPosition()
        {
            var stopWatch = Stopwatch.StartNew();

            try
            {
                // Retrieve data from VS
                DocumentInfo documentInfo = GetActiveDocumentInfo();
                if (documentInfo == null)
                {
                    TraceUtility.TraceInformation("  no documentInfo");
                    return false;
                }

                SyntaxNode syntaxRoot = GetSyntaxRoot(documentInfo);
                if (syntaxRoot == null)
                {
                    TraceUtility.TraceInformation("  no syntaxRoot");
                    return false;
                }

                // Retrieve caret location and syntax node
                Location caretLocation = GetCaretLocation(documentInfo.WpfTextView, syntaxRoot.SyntaxTree);
                if (caretLocation == null)
                {
                    TraceUtility.TraceInformation("  no caretLocation");
                    return false;
                }

                SyntaxNode declaringNode = GetDeclaringNode(syntaxRoot, caretLocation);
                if (declaringNode == null)
                {
                    TraceUtility.TraceInformation("  no declaringNode");
                    return false;
                }

                // Check if cursor is in the name of the code element
                Location identifierLocation = declaringNode.GetIdentifierLocation();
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
                // Runs on every exit, including the early returns, so each call's duration is
                // traced.
                stopWatch.Stop();
                TraceUtility.TraceInformation("CanCreateForCurrentCaretPosition: {0}", stopWatch.Elapsed);
            }

            return true;
        }

        /// <summary>
        /// Asynchronous counterpart of the pre-check. It awaits the syntax root and semantic model,
        /// which may require parsing or compilation, and passes the cancellation token to both.
        /// </summary>
        public async Task<RoslynContext> CreateForCurrentCaretPosition(QuickActionEvaluationCache cache, CancellationToken cancellationToken)
        {
            // Retrieve data from VS
            DocumentInfo documentInfo = this.GetActiveDocumentInfo();
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                return null;
            }

            Document document = this.GetRoslynDocument(documentInfo);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                return null;
            }
            
            SyntaxNode syntaxRoot = await document.GetSyntaxRootAsync(cancellationToken) ;
            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return null;
            }

            SemanticModel semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Hands off the view and buffer from the document table so the caret can be read from
            // the same editor that owns the document.
            return this.Create(documentInfo.VsHierarchy, document, documentInfo.WpfTextView, documentInfo.TextBuffer, semanticModel, syntaxRoot, cache);
        }

        /// <summary>
        /// Validates the editor pieces before converting the caret into a Location in the given
        /// tree.
        /// </summary>
        public RoslynContext Create(IVsHierarchy hierarchy, Document document, ITextView view, ITextBuffer buffer, SemanticModel semanticModel, SyntaxNode syntaxRoot, QuickActionEvaluationCache cache)
        {
            // Retrieve caret location and syntax node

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

            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            // An empty snapshot is treated like a missing one, since no identifier can sit under
            // the caret in an empty buffer.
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

            Location caretLocation = GetCaretLocation(view, syntaxRoot.SyntaxTree);
            if (caretLocation == null)
            {
                TraceUtility.TraceInformation("  no caretLocation");
                return null;
            }

            return this.Create(hierarchy, document, semanticModel, syntaxRoot, caretLocation, cache);
        }

        /// <summary>
        /// Runs the cheap syntactic checks first (declaring node, identifier, caret range) and only
        /// then resolves the symbol. Document and hierarchy are checked last because only the final
        /// CreateContext call needs them.
        /// </summary>
        public RoslynContext Create(IVsHierarchy hierarchy, Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache cache)
        {
            // Check if cursor is in the name of the code element

            SyntaxNode declaringNode = GetDeclaringNode(syntaxRoot, caretLocation);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no declaringNode");
                return null;
            }

           Location identifierLocation = declaringNode.GetIdentifierLocation();
            if (identifierLocation == null)
            {
                TraceUtility.TraceInformation("  no identifierLocation");
                return null;
            }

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

            ISymbol symbol = GetSymbol(semanticModel, declaringNode);
            if (symbol == null)
            {
                TraceUtility.TraceInformation("  no declaringSymbol");
                return null;
            }

            if (document == null)
            {
                TraceUtility.TraceInformation("  no document");
                return null;
            }

            if (hierarchy == null)
            {
                TraceUtility.TraceInformation("  no hierarchy");
                return null;
            }

            // Goes through the hierarchy-taking overload, so the project-support check still
            // applies and may return null.
            return CreateContext(symbol, declaringNode, semanticModel, document, hierarchy, cache);
        }

        /// <summary>
        /// Both the active document name and a matching document-table entry must exist; otherwise
        /// null is returned with a trace.
        /// </summary>
        private DocumentInfo GetActiveDocumentInfo()
        {
            if (string.IsNullOrEmpty(dte.GetActiveDocumentFullName()))
            {
                TraceUtility.TraceInformation("Cannot retrieve active document FullName");
                return null;
            }

            DocumentInfo documentInfo = this.documentTable.GetDocumentInfo(dte.ActiveDocument.FullName);
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}", dte.ActiveDocument.FullName);
                return null;
            }

            return documentInfo;
        }

        /// <summary>
        /// TryGetSyntaxRoot only succeeds when the tree is already available and does not trigger
        /// parsing, which keeps this path synchronous.
        /// </summary>
        private SyntaxNode GetSyntaxRoot(DocumentInfo documentInfo)
        {
            Document document = GetRoslynDocument(documentInfo);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no Roslyn document");
                return null;
            }

            SyntaxNode syntaxRoot;
            if(!document.TryGetSyntaxRoot(out syntaxRoot))
            {
                TraceUtility.TraceInformation("  no syntax root");
                return null;
            }

            return syntaxRoot;
        }

        /// <summary>
        /// The adapter is picked from the node, so the symbol lookup follows that node's language
        /// rules.
        /// </summary>
        private ISymbol GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode)
        {
            ISymbol symbol = RoslynLanguageAdapterFactory.Create(declaringNode).ToSymbol(declaringNode, semanticModel);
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

            LinePositionSpan caretPosition = location.GetLineSpan().Span;

            if (caretPosition.Start.Line != caretPosition.End.Line)
            {
                TraceUtility.TraceInformation("  multiline position");
                return false;
            }

            if (range.Start.Line != range.End.Line)
            {
                TraceUtility.TraceInformation("  multiline range");
                return false;
            }

            int positionLine = caretPosition.Start.Line;
            int positionChar = caretPosition.Start.Character;

            if (positionLine != range.Start.Line || positionChar < range.Start.Character || positionChar > range.End.Character)
            {
                TraceUtility.TraceInformation("  caret not inside code element name");
                return false;
            }

            return true;
        }

        private SyntaxNode GetDeclaringNode(SyntaxNode syntaxRoot, Location syntaxNodeLocation)
        {
            if (syntaxRoot == null)
                return null;

            if (syntaxNodeLocation == null)
                return null;

            SyntaxNode caretNode;
            try
            {
                // FindNode throws when the span lies outside the root, for example when the caret
                // position comes from a newer buffer than the tree; that case is turned into a
                // null result.
                caretNode = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan);
            }
            catch (ArgumentOutOfRangeException)
            {
                TraceUtility.TraceInformation("  bufferPosition out of current syntax range");
                return null;
            }

            if (caretNode == null)
            {
                TraceUtility.TraceInformation("  no syntaxNode");
                return null;
            }

            // The adapter maps the node under the caret to the enclosing declaration whose name is
            // checked afterwards; it may find none.
            SyntaxNode declaringNode = RoslynLanguageAdapterFactory.Create(caretNode).GetDeclaringNode(caretNode);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no usable declaring node");
                return null;
            }

            return declaringNode;
        }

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

            // The caret's buffer position becomes a zero-width span, so FindNode later returns the
            // node that contains that single point.
            return syntaxTree.GetLocation(new TextSpan(view.Caret.Position.BufferPosition.Position, 0));
        }
    }
}

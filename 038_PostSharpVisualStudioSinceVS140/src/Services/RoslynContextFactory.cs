/*
 * Builds RoslynContext objects that tie together a symbol, its declaring syntax node, a semantic
 * model, a Roslyn document and its ProjectInfo, either from values the caller already holds or
 * from the editor caret in the active document. The caret path runs through the active
 * DocumentInfo, the Roslyn document, its syntax root, a zero-length caret Location, the declaring
 * node, a check that the caret sits on that node's identifier, and the declared symbol, and ends
 * in CreateContext. Contexts tied to a document are only built when the document's project file
 * ends in .csproj or .vbproj. Otherwise null is returned. Most failing steps write a trace line
 * and return null, but IsDocumentSupported throws when the document has no project. The injected
 * tables and the DTE are held in readonly fields.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Editor.OptionsExtensionMethods;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Collections;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Layout;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.SinceVS140.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using DocumentInfo = PostSharp.VisualStudio.Model.Code.DocumentInfo;
using ProjectInfo = PostSharp.VisualStudio.Model.Code.ProjectInfo;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    /// <summary>
    /// Service that creates <see cref="RoslynContext"/> objects for use with commands.
    /// </summary>
    [Export(typeof(RoslynContextFactory))]
    [Export(typeof(IQuickActionContextFactory))]
    [Immutable]
    internal partial class RoslynContextFactory : IQuickActionContextFactory
    {
        [Reference]
        readonly Lazy<VisualStudioWorkspace> workspace;
        /// <summary>
        /// Maps a file path to a DocumentInfo; both GetDocumentInfo and GetActiveDocumentInfo look
        /// documents up through it, and it returns null for unknown paths.
        /// </summary>
        [Reference]
        readonly IDocumentTable documentTable;
        /// <summary>
        /// Consulted only when a context is created for an IVsHierarchy, to find the matching
        /// ProjectInfo.
        /// </summary>
        [Reference]
        readonly IQuickActionContextProjectTable projectTable;
        /// <summary>
        /// Source of the active document name for the caret-based methods; it is not imported but
        /// fetched in the constructor.
        /// </summary>
        [Reference]
        readonly EnvDTE.DTE dte;

        /// <summary>
        /// Compared against the lowercased extension of the project file, so "App.CSPROJ" also
        /// matches ".csproj".
        /// </summary>
        static readonly string[] supportedProjectFileExtensions = new[] {".csproj", ".vbproj"};

        [ImportingConstructor]
        protected RoslynContextFactory(
            Lazy<VisualStudioWorkspace> workspace,
            IDocumentTable documentTable,
            IQuickActionContextProjectTable projectTable)
        {
            this.workspace = workspace;
            this.documentTable = documentTable;
            this.projectTable = projectTable;
            // The `as` cast yields null rather than throwing if the global provider returns
            // something that is not an EnvDTE.DTE.
            this.dte = Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof (EnvDTE._DTE)) as EnvDTE.DTE;
        }

        /// <summary>
        /// Builds the context straight from the given values, with no document-table lookup and no
        /// project-extension check, so the result is always a new non-null object.
        /// </summary>
        public RoslynContext CreateContext([Required] ISymbol symbol, [Required] SemanticModel model, [Required] SyntaxNode syntaxNode, QuickActionEvaluationCache cache)
        {
            RoslynContext result = new RoslynContextImpl(symbol, model, syntaxNode, cache);
            return result;
        }

        /// <summary>
        /// Wrap for use in UI not-thread
        /// </summary>
        internal RoslynContext CreateContextNonUI([Required] ISymbol symbol, [Required] SemanticModel model, [Required] SyntaxNode syntaxNode, QuickActionEvaluationCache cache)
        {
            // Same constructor call as the public CreateContext above, with the same arguments.
            RoslynContext result = new RoslynContextImpl(symbol, model, syntaxNode, cache);
            return result;
        }
        
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel model,
            [Required] Document document)
        {
            // Passes a null cache; the result is null when the document's path has no DocumentInfo
            // or its project is not a supported project type.
            var result = this.CreateContextImpl(symbol, syntaxNode, model, document, null);
            return result;
        }

        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            QuickActionEvaluationCache cache )
        {
            // Same as the overload above but forwards the caller's evaluation cache.
            var result = this.CreateContextImpl(symbol, syntaxNode, semanticModel, document, cache);
            return result;
        }

        public DocumentInfo GetDocumentInfo( Document document )
        {
            // Keyed by the Roslyn document's FilePath, so a document whose path is not in the
            // table yields null.
            return this.documentTable.GetDocumentInfo( document.FilePath );
        }
        
        RoslynContext CreateContextImpl( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document,
                                         QuickActionEvaluationCache cache )
        {
            // Resolves the ProjectInfo through the document table first, then hands off to the
            // overload that takes it explicitly.
            var documentInfo = this.GetDocumentInfo( document );
            if ( documentInfo == null )
            {
                TraceUtility.TraceInformation( "Cannot get document info." );
                return null;
            }

            return this.CreateContextImpl( symbol, syntaxNode, semanticModel, document, documentInfo.ProjectInfo,
                                           cache );
        }

        RoslynContext CreateContextImpl( ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel, Document document, ProjectInfo projectInfo,
                                         QuickActionEvaluationCache cache )
        {
            // The support check runs before construction, so unsupported project types never
            // produce a context.
            if ( this.IsDocumentSupported( document ) )
            {
                return new RoslynContextImpl( symbol, syntaxNode, semanticModel, document, projectInfo, cache );
            }
            else
            {
                return null;
            }
        }

        // Implementation of IQuickActionContextFactory

        QuickActionContext IQuickActionContextFactory.Create( [Required] IVsHierarchy hierarchy )
        {
            ProjectInfo projectInfo;
            // Produces a project-level context only when the hierarchy maps to a ProjectInfo in
            // the project table; otherwise null.
            return QuickActionContextFactoryHelpers.TryGetProjectInfo( hierarchy, projectTable, out projectInfo )
                ? new RoslynContextImpl( projectInfo )
                : null;
        }

        QuickActionContext IQuickActionContextFactory.Create( [Required] EnvDTE.Solution solution )
        {
            // Solution-level context; no support check or lookup is involved, so it is never null.
            return new RoslynContextImpl( solution );
        }

        public RoslynContext CreateContext(ISymbol symbol, SyntaxNode syntaxNode, SemanticModel semanticModel,
                                           Document document, ProjectInfo projectInfo, QuickActionEvaluationCache cache)
        {
            // Public form of the private overload above, for callers that already hold the
            // ProjectInfo; it returns null when the project type is unsupported.
            return this.IsDocumentSupported(document) ? new RoslynContextImpl(symbol, syntaxNode, semanticModel, document, projectInfo, cache) : null;
        }

        bool IsDocumentSupported(Document document)
        {
            // The decision depends on the project's file, not the document's file. For example,
            // project path "C:\src\App.CSPROJ" gives ".csproj" after ToLower and is supported,
            // "App.fsproj" is not, and an empty project path returns false before any parsing.
            if (document.Project == null)
                throw new InvalidOperationException("Cannot determine if document is supported: document.Project is null");

            //The document without a file or file with invalid name or with unsupported extension is not supported.
            if(String.IsNullOrEmpty(document.Project.FilePath))
                return false;

            // Rejecting invalid characters first keeps Path.GetExtension from throwing
            // ArgumentException on such paths on .NET Framework.
            if(!IsValidPath(document.Project.FilePath))
                return false;

            string extension = Path.GetExtension(document.Project.FilePath).ToLower();
            return supportedProjectFileExtensions.Contains(extension);
        }

        static bool IsValidPath(string fileName)
        {
            // Only the characters returned by Path.GetInvalidPathChars are checked; an index of -1
            // means none were found.
            return fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }

        internal bool CanCreateForCurrentCaretPosition()
        {
            // Synchronous, syntax-only version of the caret path: it needs no semantic model and
            // never resolves a symbol, and it is true only when the caret lies on the identifier
            // of a declaration.
            Stopwatch stopwatch = Stopwatch.StartNew();

            // The finally block stops the stopwatch and logs the elapsed time on every exit,
            // including each early false return.
            try
            {
                var documentInfo = this.GetActiveDocumentInfo();
                if (documentInfo == null)
                {
                    TraceUtility.TraceInformation("  no documentInfo");
                    return false;
                }

                // GetSyntaxRoot uses TryGetSyntaxRoot, so this returns false when the tree is not
                // already available instead of waiting for a parse.
                var syntaxRoot = this.GetSyntaxRoot(documentInfo);
                if (syntaxRoot == null)
                {
                    TraceUtility.TraceInformation("  no syntaxRoot");
                    return false;
                }

                // Reads the lazily held text view; the caret offset is turned into a Location in
                // the same tree that GetDeclaringNode searches.
                var caretLocation = GetCaretLocation(documentInfo.WpfTextView.Value, syntaxRoot.SyntaxTree);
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

                var identifierLocation = declaringNode.GetIdentifierLocation();
                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return false;
                }

                // Requires the caret to lie on the same single line as the identifier, between its
                // start and end character inclusive, so a caret just after the name still counts.
                if (!this.IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
                {
                    TraceUtility.TraceInformation("  not inside range");
                    return false;
                }
            }
            finally
            {
                stopwatch.Stop();
                TraceUtility.TraceInformation("CanCreateForCurrentCaretPosition: {0}", stopwatch.Elapsed);
            }

            return true;
        }

        /// <summary>
        /// Unlike CanCreateForCurrentCaretPosition, this awaits the syntax root and semantic model,
        /// so Roslyn can produce them on demand, and the cancellation token is passed to both
        /// calls.
        /// </summary>
        public async Task<RoslynContext> CreateForCurrentCaretPosition(QuickActionEvaluationCache cache, CancellationToken cancellationToken)
        {
            var documentInfo = this.GetActiveDocumentInfo();
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                return null;
            }

            var document = this.GetRoslynDocument(documentInfo);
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

            // Passes the DocumentInfo it already found so the Create overload does not look it up
            // again from the document's path.
            return this.Create(document, documentInfo.WpfTextView.Value, documentInfo.TextBuffer.Value, semanticModel,
                               syntaxRoot, cache, documentInfo);
        }

        public RoslynContext Create(Document document, ITextView view, ITextBuffer buffer, SemanticModel semanticModel, SyntaxNode syntaxRoot, QuickActionEvaluationCache cache, DocumentInfo documentInfo = null)
        {
            // Checks the view, buffer, snapshot and root in order; an empty buffer (snapshot
            // length 0) also yields null.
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

            // Uses syntaxRoot.SyntaxTree so the caret Location refers to the same tree that the
            // declaring-node search walks.
            var caretLocation = GetCaretLocation(view, syntaxRoot.SyntaxTree);
            if (caretLocation == null)
            {
                TraceUtility.TraceInformation("  no caretLocation");
                return null;
            }

            return this.Create(document, semanticModel, syntaxRoot, caretLocation, cache, documentInfo);
        }

        public RoslynContext Create(Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation, QuickActionEvaluationCache cache, DocumentInfo documentInfo = null)
        {
            // The syntax checks run before the semantic model is examined, so a null model only
            // matters once the caret is known to be on a declaration name.
            var declaringNode = this.GetDeclaringNode(syntaxRoot, caretLocation);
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

            if (!this.IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
            {
                TraceUtility.TraceInformation("  not inside range");
                return null;
            }

            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Resolves the symbol declared by the node, not the symbol referenced at the caret.
            var declaringSymbol = this.GetSymbol(semanticModel, declaringNode);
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

            // The DocumentInfo parameter is optional; it is looked up by the document's file path
            // only when the caller did not supply one.
            if (documentInfo == null)
            {
                documentInfo = this.GetDocumentInfo(document);
            }

            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no document info");
                return null;
            }

            // Goes through the public CreateContext, so the project-extension check still applies
            // and can turn a fully resolved caret into a null result.
            var context = this.CreateContext(declaringSymbol, declaringNode, semanticModel, document,
                                             documentInfo.ProjectInfo, cache);
            return context;
        }

        private DocumentInfo GetActiveDocumentInfo()
        {
            // Both an empty and a missing active document name stop here, before ActiveDocument is
            // dereferenced below.
            if (String.IsNullOrEmpty(this.dte.GetActiveDocumentFullName()))
            {
                TraceUtility.TraceInformation("Cannot retrieve active document FullName");
                return null;
            }

            var documentInfo = this.documentTable.GetDocumentInfo(this.dte.ActiveDocument.FullName);
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("Cannot retrieve DocumentInfo for {0}",
                                              this.dte.ActiveDocument.FullName);
                return null;
            }

            return documentInfo;
        }

        private SyntaxNode GetSyntaxRoot(DocumentInfo documentInfo)
        {
            // Both the caret check and the async path get the Roslyn document through
            // GetRoslynDocument.
            var roslynDocument = this.GetRoslynDocument(documentInfo);
            if (roslynDocument == null)
            {
                TraceUtility.TraceInformation("  no Roslyn document");
                return null;
            }

            SyntaxNode syntaxRoot;
            // TryGetSyntaxRoot only returns a tree that is already available and does not force
            // parsing.
            if (!roslynDocument.TryGetSyntaxRoot(out syntaxRoot))
            {
                TraceUtility.TraceInformation("  no syntax root");
                return null;
            }

            return syntaxRoot;
        }

        private ISymbol GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode)
        {
            // The adapter is obtained for the declaring node itself and maps that node to the
            // symbol it declares.
            var declaringSymbol = RoslynLanguageAdapterFactory.Create(declaringNode)
                                                              .ToSymbol(declaringNode, semanticModel);
            if (declaringSymbol == null)
            {
                TraceUtility.TraceInformation("  no symbol");
                return null;
            }

            return declaringSymbol;
        }

        private bool IsPositionInsideRange(Location location, LinePositionSpan range)
        {
            // A null caret location is never inside a range.
            if (location == null)
            {
                return false;
            }

            // The caret Location is zero-length, so its start and end line normally match; a range
            // spanning several lines is rejected outright.
            var caretPosition = location.GetLineSpan().Span;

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

            var caretLine = caretPosition.Start.Line;
            var caretPos = caretPosition.Start.Character;
            if (caretLine != range.Start.Line || caretPos < range.Start.Character || caretPos > range.End.Character)
            {
                TraceUtility.TraceInformation("  caret not inside code element name");
                return false;
            }

            return true;
        }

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
                // The two false arguments turn off searching inside trivia and taking the
                // innermost node on a tie, so the smallest node whose span contains the caret span
                // is returned.
                syntaxNode = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan, false, false);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                TraceUtility.TraceInformation("  bufferPosition out of current syntax range");
                return null;
            }

            if (syntaxNode == null)
            {
                TraceUtility.TraceInformation("  no syntaxNode");
                return null;
            }

            // The adapter created for the found node walks from it to the enclosing declaration;
            // null means no usable declaration contains the caret.
            var declaringNode = RoslynLanguageAdapterFactory.Create(syntaxNode)
                                                            .GetDeclaringNode(syntaxNode);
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

            // The caret's absolute buffer offset is reused as an offset into the syntax tree, with
            // zero length, so it only lines up when the tree reflects the same text as the buffer.
            var caretLocation = syntaxTree.GetLocation(new TextSpan(view.Caret.Position.BufferPosition.Position, 0));
            return caretLocation;
        }

        [Immutable]
        private partial class RoslynContextImpl : RoslynContext
        {
        }
    }
}

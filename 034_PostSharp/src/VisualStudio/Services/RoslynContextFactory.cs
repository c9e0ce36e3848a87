/*
 * Builds RoslynContext objects that bind a Roslyn symbol, its declaring syntax node, the semantic
 * model, the document and its project info, for use by quick actions. Callers either pass an
 * already resolved symbol, or start from the editor caret. In the caret case, the caret offset
 * becomes a zero-width Location, and FindNode plus a language adapter lift it to a declaring node.
 * The caret must then sit on that declaration's single-line identifier before the symbol is
 * resolved and the document info is looked up. Most failing steps trace a short message and return
 * null rather than throw, and contexts are produced only for documents of .csproj or .vbproj
 * projects.
 */
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Extensions;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.Weaving;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Advices;
using PostSharp.Settings;
using PostSharp.VisualStudio.Aspects.Caching.PipelineInvalidation;
using PostSharp.VisualStudio.Aspects.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Editing;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using PostSharp.VisualStudio.Package.Tasks;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio.Text.Classification;
using PostSharp.Settings.Recommendations;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Provides methods to create relevant <see cref="RoslynContext"/> object.
    /// </summary>
    [HasInherited, Immutable]
    internal partial class RoslynContextFactory : AsyncInitializedObject, IQuickActionContextFactory
    {
        /// <summary>
        /// Visual Studio's Roslyn workspace, marked as a reference rather than a child of this
        /// immutable object.
        /// </summary>
        [Reference]
        private VisualStudioWorkspace workspace { get; set; }

        /// <summary>
        /// Maps a document's file path to its PsDocumentInfo; GetDocumentInfo reads it to tie a
        /// Roslyn document to a PostSharp project.
        /// </summary>
        [Reference]
        private IDocumentTable documentTable { get; set; }

        /// <summary>
        /// Static path that skips the initialization check, the document table and the
        /// supported-project check, so it works without a Document or project info.
        /// </summary>
        internal static RoslynContext CreateContextNonUI(
            [Required] ISymbol symbol,
            [Required] SemanticModel model,
            [Required] SyntaxNode syntaxNode,
            QuickActionEvaluationCache cache)
        {
            // The constructor takes the node before the model, the reverse of this method's
            // parameter order.
            return new RoslynContext(symbol, syntaxNode, model, cache);
        }

        /// <summary>
        /// Creates a <see cref="RoslynContext"/> instance.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="syntaxNode"></param>
        /// <param name="semanticModel"></param>
        /// <param name="document"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            QuickActionEvaluationCache cache)
        {
            // Resolves the project through the document table, so this yields null when the
            // factory is uninitialized, the path is unknown, the project is missing or the project
            // type is unsupported.
            return this.CreateContextImpl( symbol, syntaxNode, semanticModel, document, cache );
        }

        public PsDocumentInfo GetDocumentInfo( Document document )
        {
            // Until the asynchronous initialization of the base class completes, the document
            // table cannot be relied on, so callers get null instead of a lookup.
            if (!this.IsInitialized)
            {
                TraceUtility.TraceInformation("Not initialized.");
                return null;
            }

            // The lookup is keyed only by the file path, so two Roslyn documents sharing a path
            // get the same info.
            return this.documentTable.GetDocumentInfo( document.FilePath );
        }



        private RoslynContext CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            QuickActionEvaluationCache cache)
        {
            // Checking the info and its Project separately gives each failure its own trace
            // message.
            PsDocumentInfo psDocumentInfo = this.GetDocumentInfo( document );

            if ( psDocumentInfo == null )
            {
                TraceUtility.TraceInformation( "Cannot get document info." );
                return null;
            }

            if ( psDocumentInfo.Project == null )
            {
                TraceUtility.TraceInformation("Cannot get document project.");
                return null;
            }

            // Continues in the overload that already has the project and only checks whether the
            // document is supported.
            return this.CreateContextImpl( symbol, syntaxNode, semanticModel, document, psDocumentInfo.Project, cache );
        }


        private RoslynContext CreateContextImpl(
            ISymbol symbol,
            SyntaxNode syntaxNode,
            SemanticModel semanticModel,
            Document document,
            PsProjectInfo psProjectInfo,
            QuickActionEvaluationCache cache )
        {
            // IsDocumentSupported throws InvalidOperationException when document.Project is null,
            // so this can throw as well as return null.
            if ( IsDocumentSupported( document ) )
                return new RoslynContext( symbol, syntaxNode, semanticModel, document, psProjectInfo, cache );

            return null;
        }


        /// <summary>
        /// Builds a project-scoped context that carries no symbol or syntax node.
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create(
            [Required] PsProjectInfo project )
        {
            return new RoslynContext( project );
        }

        /// <summary>
        /// Builds a solution-scoped context, again without a symbol or syntax node.
        /// </summary>
        QuickActionContext IQuickActionContextFactory.Create(
            [Required] PsSolutionInfo solution )
        {
            return new RoslynContext( solution );
        }

        /// <summary>
        /// Overload for callers that already hold project info; it skips the initialization check
        /// and the document table, keeping only the supported-project filter.
        /// </summary>
        [Pure]
        public RoslynContext CreateContext(
            [Required] ISymbol symbol,
            [Required] SyntaxNode syntaxNode,
            [Required] SemanticModel semanticModel,
            [Required] Document document,
            [Required] PsProjectInfo psProjectInfo,
            QuickActionEvaluationCache cache)
        {
            if ( !this.IsDocumentSupported( document ) )
            {
                return null;
            }

            return new RoslynContext( symbol, syntaxNode, semanticModel, document, psProjectInfo, cache );
        }

        /// <summary>
        /// Says if a document is supported (if we can operate on it).
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        [Pure]
        private bool IsDocumentSupported( Document document )
        {
            // A document with no project is a caller error, so this throws, while the other
            // unsupported cases return false.
            var project = document.Project;

            if ( project == null )
            {
                throw new InvalidOperationException( "Cannot determine if document is supported: document.Project is null" );
            }

            // Documents whose project has no file path, such as loose or in-memory projects, are
            // never supported.
            if ( string.IsNullOrEmpty( project.FilePath ) )
                return false;

            // Rejecting paths that contain any character from Path.GetInvalidPathChars means
            // GetExtension below only sees paths free of them.
            if ( !IsValidPath( project.FilePath ) )
            {
                return false;
            }

            // Lower-casing makes the match case-insensitive: "App.CSPROJ" gives ".csproj" and is
            // supported, while "App.fsproj" gives ".fsproj" and is not.
            var projectFileExtension = Path.GetExtension( project.FilePath ).ToLower();
            return supportedProjectFileExtensions.Contains( projectFileExtension );
        }

        private static bool IsValidPath( string fileName )
        {
            // IndexOfAny returns -1 only when none of the invalid characters occur anywhere in the
            // string.
            return fileName.IndexOfAny( Path.GetInvalidPathChars() ) == -1;
        }

        /// <summary>
        /// Entries must stay lower-case because they are compared with the lower-cased extension.
        /// </summary>
        private static readonly string[] supportedProjectFileExtensions =
        {
            ".csproj",
            ".vbproj",
        };

        /// <summary>
        /// Determines whether a <see cref="RoslynContext"/> can be created for the caret position in a given
        /// <see cref="PsDocumentInfo"/>. The operation is always synchronous.
        /// </summary>
        /// <param name="activeDocument"></param>
        /// <returns></returns>
        internal bool CanCreateForCurrentCaretPosition(PsDocumentInfo activeDocument)
        {
            // Probably quite unoptimized, but needed to grasp the performance.
            var sw = Stopwatch.StartNew();
            // Runs synchronously and parses nothing, because GetSyntaxRoot uses TryGetSyntaxRoot.
            // It never checks the semantic model or the symbol, so true does not promise that
            // Create will succeed.
            try
            {
                // Find the syntax root for the current document.
                var syntaxNode = this.GetSyntaxRoot(activeDocument);
                // Null here also covers a tree that is not parsed yet.
                if (syntaxNode == null)
                {
                    TraceUtility.TraceInformation("  no syntaxRoot");
                    return false;
                }

                // Find the location where the caret is currently positionned.
                var location = this.GetCaretLocation(activeDocument.WpfTextView.Value, syntaxNode.SyntaxTree);
                // Null when the view has no caret.
                if (location == null)
                {
                    TraceUtility.TraceInformation("  no caretLocation");
                    return false;
                }

                // Finds the node at the caret and walks up to the enclosing declaration through
                // the language adapter.
                var declaringNode = this.GetDeclaringNode(syntaxNode, location);
                if (declaringNode == null)
                {
                    TraceUtility.TraceInformation("  no declaringNode");
                    return false;
                }

                // Make sure that the caret is within the code element name.
                var identifierLocation = declaringNode.GetIdentifierLocation();
                // The caret has to be on the declared name itself, not anywhere in the
                // declaration's body.
                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return false;
                }
                else if (!this.IsPositionInsideRange(location, identifierLocation.GetLineSpan().Span))
                {
                    TraceUtility.TraceInformation("  not inside range");
                    return false;
                }
            }
            finally
            {
                // The finally block traces the elapsed time on every exit, early returns included.
                sw.Stop();
                TraceUtility.TraceInformation("CanCreateForCurrentCaretPosition: {0}", sw.Elapsed);
            }

            // Reached only when every check above has passed.
            return true;
        }


        /// <summary>
        /// Asynchronous counterpart that may wait for parsing and semantic analysis, then delegates
        /// to the view-based Create using the document's text view and buffer.
        /// </summary>
        public async ValueTask<RoslynContext> CreateForCurrentCaretPositionAsync(PsDocumentInfo activeDocument, QuickActionEvaluationCache cache, CancellationToken cancellationToken)
        {
            var document = GetRoslynDocument(activeDocument);

            if (document == null)
            {
                TraceUtility.TraceInformation("  no documentInfo");
                // default here completes the ValueTask with a null context.
                return default;
            }

            // Unlike the synchronous check, this awaits the syntax root, so it succeeds even when
            // the tree has not been parsed yet.
            var syntaxRoot = await document.GetSyntaxRootAsync(cancellationToken);

            if (syntaxRoot == null)
            {
                TraceUtility.TraceInformation("  no syntaxRoot");
                return default;
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return default;
            }

            // Passing activeDocument as documentInfo lets the final step skip the document table
            // lookup.
            return this.Create(document, activeDocument.WpfTextView.Value, activeDocument.TextBuffer.Value, semanticModel, syntaxRoot, cache, activeDocument);
        }

        /// <summary>
        /// Retrieves a <see cref="RoslynContext"/> corresponding to the caret position in a given
        /// Roslyn <see cref="Document"/> and <see cref="ITextView"/>.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="view"></param>
        /// <param name="documentInfo">Optional parameter to avoid fetching the document info from Roslyn.</param>
        /// <returns></returns>
        public RoslynContext Create(Document document, ITextView view, ITextBuffer buffer, SemanticModel semanticModel,
            SyntaxNode syntaxRoot, QuickActionEvaluationCache cache, PsDocumentInfo documentInfo = null)
        {
            // Each missing input ends with a traced null, so callers only need a single null
            // check.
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
            // An empty buffer is treated like a missing one, since there is nothing the caret
            // could point at.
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

            // The caret position comes from the view, while the location is built in the tree that
            // syntaxRoot belongs to.
            var location = this.GetCaretLocation(view, syntaxRoot.SyntaxTree);
            if (location == null)
            {
                TraceUtility.TraceInformation("  no caretLocation");
                return null;
            }

            // Continues with the caret location, forwarding the optional documentInfo unchanged.
            return this.Create(document, semanticModel, syntaxRoot, location, cache, documentInfo);
        }

        /// <summary>
        /// Retrieves a <see cref="RoslynContext"/> corresponding to a given
        /// Roslyn <see cref="Document"/> and <see cref="Microsoft.CodeAnalysis.Location"/>.
        /// </summary>
        /// <param name="document"></param>
        /// <param name="caretLocation"></param>
        /// <param name="documentInfo">Optional parameter to avoid fetching the document info from Roslyn.</param>
        /// <returns></returns>
        public RoslynContext Create(Document document, SemanticModel semanticModel, SyntaxNode syntaxRoot, Location caretLocation,
            QuickActionEvaluationCache cache = null, PsDocumentInfo documentInfo = null)
        {
            // Checks run from cheapest to costliest: declaring node, then identifier range, and
            // only after that semantic model and symbol resolution.
            var declaringNode = this.GetDeclaringNode(syntaxRoot, caretLocation);
            if (declaringNode == null)
            {
                TraceUtility.TraceInformation("  no declaringNode");
                return null;
            }

            // Make sure that the caret is within the code element name.
            var identifierLocation = declaringNode.GetIdentifierLocation();
            // Some declaring nodes have no identifier location; they cannot be targeted from the
            // caret.
            if (identifierLocation == null)
            {
                TraceUtility.TraceInformation("  no identifierLocation");
                return null;
            }
            else if (!this.IsPositionInsideRange(caretLocation, identifierLocation.GetLineSpan().Span))
            {
                TraceUtility.TraceInformation("  not inside range");
                return null;
            }

            // The semantic model is checked only once the caret is known to be on a declared name.
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("  no semanticModel");
                return null;
            }

            // Maps the declaration to its symbol through the language adapter that matches the
            // node.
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

            // The document table is only consulted when the caller did not supply the info.
            if (documentInfo == null)
            {
                documentInfo = this.GetDocumentInfo(document);
            }

            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no document info");
                return null;
            }

            // The public CreateContext still applies the supported-project filter, so null can
            // come back here too.
            return this.CreateContext(declaringSymbol, declaringNode, semanticModel, document, documentInfo.Project, cache);
        }

        /// <summary>
        /// Gets <see cref="SyntaxNode"/> for current document.
        /// </summary>
        /// <param name="documentInfo"></param>
        /// <returns></returns>
        private SyntaxNode GetSyntaxRoot(PsDocumentInfo documentInfo)
        {
            // The Roslyn document behind the PostSharp document info.
            var document = this.GetRoslynDocument(documentInfo);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no Roslyn document");
                return null;
            }

            SyntaxNode syntaxNode;
            // TryGetSyntaxRoot succeeds only when the root is already available, which keeps this
            // path free of parsing.
            if (!document.TryGetSyntaxRoot(out syntaxNode))
            {
                TraceUtility.TraceInformation("  no syntax root");
                return null;
            }

            return syntaxNode;
        }


        private ISymbol GetSymbol(SemanticModel semanticModel, SyntaxNode declaringNode)
        {
            // The adapter is chosen from the node, so C# and Visual Basic declarations are each
            // mapped by their own adapter.
            var declaringSymbol = RoslynLanguageService.GetLanguageAdapter(declaringNode).ToSymbol(declaringNode, semanticModel);
            if (declaringSymbol == null)
            {
                TraceUtility.TraceInformation("  no symbol");
                return null;
            }

            return declaringSymbol;
        }

        /// <summary>
        /// Determines whether a position within a text buffer is inside a range, observing the "end included" rule, that is, the position
        /// is considered inside if it has the same value as the start or te end of the range.
        /// Works only for single-line ranges.
        /// </summary>
        /// <param name="location"></param>
        /// <param name="range"></param>
        /// <returns></returns>
        private bool IsPositionInsideRange( Location location, LinePositionSpan range )
        {
            // A null location never counts as inside.
            if ( location == null )
            {
                return false;
            }

            // For a caret location built from a zero-width span, the start and end share one line.
            var locationSpan = location.GetLineSpan().Span;

            if (locationSpan.Start.Line != locationSpan.End.Line)
            {
                TraceUtility.TraceInformation("  multiline position");
                return false;
            }

            // A multi-line identifier range is refused, because only single-line ranges are
            // compared.
            if (range.Start.Line != range.End.Line)
            {
                TraceUtility.TraceInformation("  multiline range");
                return false;
            }

            var line = locationSpan.Start.Line;
            var charNumber = locationSpan.Start.Character;
            if (line != range.Start.Line
                || charNumber < range.Start.Character || charNumber > range.End.Character)
            {
                TraceUtility.TraceInformation("  caret not inside code element name");
                return false;
            }

            return true;
        }

        private SyntaxNode GetDeclaringNode(SyntaxNode syntaxRoot, Location syntaxNodeLocation)
        {
            if ( syntaxRoot == null )
            {
                return null;
            }
            if ( syntaxNodeLocation == null )
            {
                return null;
            }

            SyntaxNode syntaxNode;
            try
            {
                // findInsideTrivia false makes a caret in a comment or whitespace resolve to the
                // surrounding node. getInnermostNodeForTie false returns the outermost of several
                // nodes sharing the same span.
                syntaxNode = syntaxRoot.FindNode(syntaxNodeLocation.SourceSpan, findInsideTrivia: false, getInnermostNodeForTie: false);
            }
            catch (ArgumentOutOfRangeException)
            {
                // FindNode throws when the span lies outside the root, for example when the caret
                // offset is past the end of an older tree.
                TraceUtility.TraceInformation("  bufferPosition out of current syntax range");
                return null;
            }

            if (syntaxNode == null)
            {
                TraceUtility.TraceInformation("  no syntaxNode");
                return null;
            }


            // The adapter climbs from the found node to the declaration that owns it, or returns
            // null when there is none.
            var declaringNode = RoslynLanguageService.GetLanguageAdapter(syntaxNode).GetDeclaringNode(syntaxNode);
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

            // The position is an offset into the buffer text shown by the view.
            var caretBufferPosition = view.Caret.Position.BufferPosition;
            // A zero-width span at that offset, so an offset of 120 becomes TextSpan(120, 0) in
            // this tree.
            var location = syntaxTree.GetLocation(new TextSpan(caretBufferPosition.Position, 0));
            return location;
        }
    }
}

/*
 * Finds the code elements in one source file that aspects enhance by resolving the file to a
 * Roslyn document in the Visual Studio workspace, then passing its syntax tree, compilation and
 * the active project's assembly name to the shared public overload that walks the tree. The
 * synchronous Try entry point uses only a semantic model and syntax tree that already exist, and
 * it reports false when any piece is missing. The async entry point computes those pieces, skips
 * oversized buffers, and picks the right document when several share one path. Both entry points
 * take their aspect references from the model service's solution, cast to IFindAspectReferences.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using ICodeParsingService = PostSharp.VisualStudio.Services.Language.ICodeParsingService;
using PostSharp.VisualStudio.Utils;
using Document = Microsoft.CodeAnalysis.Document;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    /// <summary>
    /// Implementation of <see cref="ICodeParsingService"/> for Roslyn
    /// </summary>
    [Export(typeof(ICodeParsingService))]
    [Immutable]
    public class RoslynCodeParsingService : ICodeParsingService
    {
        /// <summary>
        /// Character limit (1,048,576) for the editor snapshot; only the async scan checks it, and
        /// it returns an empty collection for larger buffers instead of parsing them.
        /// </summary>
        private const int bufferLengthLimit = 1024*1024;

        /// <summary>
        /// Its Solution is cast explicitly to IFindAspectReferences on every scan, so that object
        /// must implement the interface or the cast throws InvalidCastException.
        /// </summary>
        [Reference] private readonly IModelService modelService;
        [Reference] private readonly VisualStudioWorkspace workspace;

        /// <summary>
        /// MEF calls this constructor and supplies both exported services; the fields are never
        /// reassigned afterwards.
        /// </summary>
        [ImportingConstructor]
        public RoslynCodeParsingService(IModelService modelService, VisualStudioWorkspace workspace)
        {
            this.modelService = modelService;
            this.workspace = workspace;
        }
        
        /// <summary>
        /// TryGetSemanticModel and TryGetSyntaxTree succeed only when Roslyn has already computed
        /// those results, so this path never forces a parse or compilation. Each missing piece
        /// yields false with an empty array. It takes the first document for the path and applies
        /// no size limit, and a successful scan returns true even when it finds nothing.
        /// </summary>
        public bool TryGetEnhancedCodeElements(DocumentInfo documentInfo, CancellationToken cancellationToken,
            out ICollection<EnhancedCodeElement> enhancedElements)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");
            
            Stopwatch enhancedElementsWatch = Stopwatch.StartNew();

            if (workspace.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("Solution not available");

                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            // Get the document from the workspace
            DocumentId documentId = workspace.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName)
                .FirstOrDefault();
            Document document = workspace.CurrentSolution.GetDocument(documentId);
            
            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");

                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            SemanticModel semanticModel;
            if (!document.TryGetSemanticModel(out semanticModel))
            {
                TraceUtility.TraceInformation("Semantic model not available.");

                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            SyntaxTree syntaxTree;
            if (!document.TryGetSyntaxTree(out syntaxTree))
            {
                TraceUtility.TraceInformation("Syntax tree not available.");

                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            if (semanticModel.Compilation == null)
            {
                TraceUtility.TraceInformation("Compilation not available.");

                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            // The builder receives this assembly name, so the same file can give different results
            // depending on which project is active.
            string activeProjectName = documentInfo.GetActiveProjectAssemblyName();

            enhancedElements = this.GetEnhancedCodeElements(
                (IFindAspectReferences) this.modelService.Solution,
                syntaxTree,
                semanticModel.Compilation,
                activeProjectName,
                cancellationToken);

            // The timing spans the whole call, including the document lookup; the async version
            // times only the tree walk.
            enhancedElementsWatch.Stop();

            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})",
                enhancedElementsWatch.Elapsed);

            return true;
        }

        /// <inheritdoc/>
        public async Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElements(DocumentInfo documentInfo,
            CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");
            
            // Each null is checked so that a document without a text buffer or snapshot is still
            // scanned. The size check comes first, so no semantic model is requested for an
            // oversized buffer.
            if ((documentInfo.TextBuffer != null) && (documentInfo.TextBuffer.CurrentSnapshot != null) &&
                (documentInfo.TextBuffer.CurrentSnapshot.Length > bufferLengthLimit))
            {
                TraceUtility.TraceInformation("Buffer is too large: {0} characters",
                    documentInfo.TextBuffer.CurrentSnapshot.Length);
                
                return new EnhancedCodeElement[0];
            }
            
            // Get the document from the workspace
            Document document = GetActiveDocument(documentInfo);

            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");

                return new EnhancedCodeElement[0];
            }

            SemanticModel semanticModel;

            // Awaiting may build the compilation, and cancelling the token ends the scan with an
            // OperationCanceledException rather than an empty result.
            semanticModel = await document.GetSemanticModelAsync(cancellationToken);

            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("Semantic model not available.");

                return new EnhancedCodeElement[0];
            }

            SyntaxTree syntaxTree;

            syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);
            
            if (syntaxTree == null)
            {
                TraceUtility.TraceInformation("Syntax tree not available.");

                return new EnhancedCodeElement[0];
            }

            if (semanticModel.Compilation == null)
            {
                TraceUtility.TraceInformation("Compilation not available.");

                return new EnhancedCodeElement[0];
            }
            
            string activeProjectName = documentInfo.GetActiveProjectAssemblyName();

            // The stopwatch starts only here, so the logged time excludes the awaited model and
            // tree computation.
            Stopwatch enhancedElementsWatch = Stopwatch.StartNew();
            
            ICollection<EnhancedCodeElement> enhancedElements = this.GetEnhancedCodeElements(
                (IFindAspectReferences) this.modelService.Solution,
                syntaxTree,
                semanticModel.Compilation,
                activeProjectName,
                cancellationToken);
            
            enhancedElementsWatch.Stop();

            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})",
                enhancedElementsWatch.Elapsed);

            return enhancedElements;
        }

        /// <summary>
        /// With zero or one match, the document for the first id is returned. With several matches,
        /// it returns the document whose project hierarchy id equals the active project's. For
        /// example, a file linked into projects A and B while B is active gives B's document. If
        /// the active project has no hierarchy id, the first document is kept.
        /// </summary>
        private Document GetActiveDocument(DocumentInfo documentInfo)
        {
            if (workspace.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("CurrentSolution not available.");
                return null;
            }

            // Get the document from the workspace
            ImmutableArray<DocumentId> documentIds =
                workspace.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName);

            Document document = workspace.CurrentSolution.GetDocument(documentIds.FirstOrDefault());

            if (documentIds.Length > 1)
            {
                // find the document that is a part of the project not only exists in it
                string activeProjectHierarchyId = documentInfo.VsHierarchy.GetActiveProject().GetHierarchyId();
                if (activeProjectHierarchyId == null)
                {
                    return document;
                }
                
                // Ids whose document, project, hierarchy or hierarchy id can't be resolved are
                // logged and skipped. If no id matches, requiredDocumentId is null and the lookup
                // below uses that null id instead of falling back to the first document.
                DocumentId requiredDocumentId = documentIds.Where(id => id != null).FirstOrDefault(id =>
                {
                    Document currentDocument = workspace.CurrentSolution.GetDocument(id);
                    if (currentDocument == null || currentDocument.Project == null || currentDocument.Project.Id == null)
                    {
                        TraceUtility.TraceInformation("Project for document {0} cannot be found.", id);
                        return false;
                    }

                    IVsHierarchy hierarchy = this.workspace.GetHierarchy(currentDocument.Project.Id);
                    if (hierarchy == null)
                    {
                        TraceUtility.TraceInformation("IVsHierarchy for project {0} cannot be found.", currentDocument.Project.Id);
                        return false;
                    }

                    string hierarchyId = hierarchy.GetHierarchyId();
                    if (hierarchyId == null)
                    {
                        TraceUtility.TraceInformation("Hierarchy ID for project {0} cannot be found.", currentDocument.Project.Id);
                        return false;
                    }

                    return activeProjectHierarchyId == hierarchyId;
                });

                document = workspace.CurrentSolution.GetDocument(requiredDocumentId);
            }

            return document;
        }

        /// <summary>
        /// The factory picks a language adapter from the root node. That adapter fills the builder
        /// using a semantic model taken from the given compilation, so the tree must belong to that
        /// compilation or Roslyn's GetSemanticModel throws. Build then produces the returned
        /// collection.
        /// </summary>
        public ICollection<EnhancedCodeElement> GetEnhancedCodeElements(
            IFindAspectReferences aspectReferencesFinder,
            SyntaxTree syntaxTree,
            Compilation compilation,
            string activeProjectName, CancellationToken cancellationToken)
        {
            SyntaxNode root = syntaxTree.GetRoot(cancellationToken);

            IRoslynLanguageAdapter languageAdapter = RoslynLanguageAdapterFactory.Create(root);

            RoslynEnhancedCodeElementsBuilder builder
                = new RoslynEnhancedCodeElementsBuilder(aspectReferencesFinder, activeProjectName);

            languageAdapter.PopulateEnhanceCodeElements(root, compilation.GetSemanticModel(syntaxTree), builder,
                cancellationToken);
            return builder.Build();
        }
    }

    /// <summary>
    /// Stack&lt;string&gt; built from an enumerable pushes items in enumeration order, so the last
    /// name ends up on top; for example, ["Ns", "Cls"] makes Peek return "Cls".
    /// </summary>
    class SyntaxNodeIdentifier : Stack<string> 
    {
        internal SyntaxNodeIdentifier(IEnumerable<string> parentNames) : base(parentNames) 
        {
        }
    }
}

/*
 * Finds the code elements of an open source document that aspects enhance, using the Visual Studio
 * Roslyn workspace. Two entry points, a synchronous Try method and an async method, each resolve
 * the file to a Roslyn Document and gather its semantic model, syntax tree and compilation. Either
 * one stops with an empty collection when any of these is missing. Both then call the public
 * overload that takes a syntax tree, which picks a language adapter for the tree root and fills a
 * builder, using the model service's solution to find aspect references. Only the async path
 * rejects oversized buffers and, for a file linked into several projects, picks the document of
 * the active project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    [Export(typeof(ICodeParsingService))]
    [Aggregatable]
    [Immutable]
    public class RoslynCodeParsingService : ICodeParsingService
    {
        /// <summary>
        /// Its Solution is handed to the element builder as the aspect-reference finder on every
        /// scan.
        /// </summary>
        [Reference]
        private readonly IModelService modelService;

        /// <summary>
        /// Resolved only on the first Value access, so the workspace is not created when the
        /// service is constructed.
        /// </summary>
        [Reference]
        private readonly Lazy<VisualStudioWorkspace> workspace;

        /// <summary>
        /// If the roslyn buffer is larger than 1MB the services is not used.
        /// </summary>
        private const int bufferLengthLimit = 1048576;

        /// <summary>
        /// Leaves both references unassigned; only the importing constructor sets them.
        /// </summary>
        protected RoslynCodeParsingService()
        {
        }

        [ImportingConstructor]
        public RoslynCodeParsingService(IModelService modelService, Lazy<VisualStudioWorkspace> workspace)
        {
            this.modelService = modelService;
            this.workspace = workspace;
        }

        /// <summary>
        /// Uses TryGetSemanticModel and TryGetSyntaxTree, which succeed only when Roslyn already
        /// holds these results, so the method returns false rather than waiting. On every false
        /// return the out value is an empty array, never null.
        /// </summary>
        public bool TryGetEnhancedCodeElements(DocumentInfo documentInfo, CancellationToken cancellationToken,
            out ICollection<EnhancedCodeElement> enhancedElements)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");
            Stopwatch stopwatch = Stopwatch.StartNew();

            if (this.workspace.Value.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("Solution not available");
                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            // Takes the first document registered for the file path. Unlike GetActiveDocument,
            // this path never checks which project is active when the file is linked into several
            // projects.
            DocumentId documentId = this.workspace.Value.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName).FirstOrDefault();
            Document document = this.workspace.Value.CurrentSolution.GetDocument(documentId);
            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");
                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            if (!document.TryGetSemanticModel(out var semanticModel))
            {
                TraceUtility.TraceInformation("Semantic model not available.");
                enhancedElements = new EnhancedCodeElement[0];
                return false;
            }

            if (!document.TryGetSyntaxTree(out var syntaxTree))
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

            // The active project's assembly name is passed through to the builder along with the
            // aspect-reference finder.
            string activeProjectName = documentInfo.GetActiveProjectAssemblyName();
            enhancedElements = this.GetEnhancedCodeElements(this.modelService.Solution, syntaxTree, semanticModel.Compilation, activeProjectName, cancellationToken);

            // This timing also covers the workspace lookups above, while the async method times
            // only the scan itself.
            stopwatch.Stop();
            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);
            return true;
        }

        /// <summary>
        /// Awaits the semantic model and syntax tree, so Roslyn may compute them on demand, and the
        /// cancellation token is passed to both awaits. Every failed step returns an empty array
        /// rather than null.
        /// </summary>
        public async Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElements(DocumentInfo documentInfo, CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            // The limit counts snapshot characters. A snapshot of 2,000,000 characters is rejected
            // before Roslyn is queried, while 1,048,576 characters still passes. A null buffer or
            // snapshot skips the check.
            if (documentInfo.TextBuffer.Value != null && documentInfo.TextBuffer.Value.CurrentSnapshot != null && documentInfo.TextBuffer.Value.CurrentSnapshot.Length > bufferLengthLimit)
            {
                TraceUtility.TraceInformation("Buffer is too large: {0} characters", documentInfo.TextBuffer.Value.CurrentSnapshot.Length);
                return new EnhancedCodeElement[0];
            }

            var document = this.GetActiveDocument(documentInfo);
            
            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");
                return new EnhancedCodeElement[0];
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);
            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("Semantic model not available.");
                return new EnhancedCodeElement[0];
            }

            var syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);
            if(syntaxTree == null)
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

            // The stopwatch starts after the awaits, so the traced time excludes building the
            // semantic model and syntax tree.
            Stopwatch stopwatch = Stopwatch.StartNew();            
            var elements = this.GetEnhancedCodeElements(this.modelService.Solution, syntaxTree, semanticModel.Compilation, activeProjectName, cancellationToken);
            stopwatch.Stop();
            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);
            return elements;
        }

        /// <summary>
        /// Returns null when the solution is missing, when no document matches the path, or when
        /// several match and none belongs to the active project.
        /// </summary>
        private Document GetActiveDocument(DocumentInfo documentInfo)
        {
            if (this.workspace.Value.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("CurrentSolution not available.");
                return null;
            }

            var ids = this.workspace.Value.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName);
            var document = this.workspace.Value.CurrentSolution.GetDocument(ids.FirstOrDefault());
            // More than one id means the same file path is included in several projects. With a
            // single id, that document is returned as is.
            if (ids.Length > 1)
            {
                var activeHierarchyId = DteHelpers.GetHierarchyId(DteHelpers.GetActiveProject(documentInfo.ProjectInfo.VsHierarchy));
                // If the active project's hierarchy ID cannot be determined, the method falls back
                // to the first linked document instead of failing.
                if (activeHierarchyId == null)
                {
                    return document;
                }

                // The first linked document that maps to the active project's hierarchy ID is
                // taken; when none match, documentId is null and the method ends up returning
                // null, so the caller reports the document as unavailable.
                var documentId = ids.Where(id => id != null).FirstOrDefault(id =>
                {
                    // Each failed lookup in this predicate is traced and treated as a non-match,
                    // so one unresolvable project does not stop the search.
                    var doc = this.workspace.Value.CurrentSolution.GetDocument(id);
                    if (doc?.Project == null || doc.Project.Id == null)
                    {
                        TraceUtility.TraceInformation("Project for document {0} cannot be found.", id);
                        return false;
                    }
                    var project = this.workspace.Value.GetHierarchy(doc.Project.Id);
                    if (project == null)
                    {
                        TraceUtility.TraceInformation(
                            "IVsHierarchy for project {0} cannot be found.", doc.Project.Id);
                        return false;
                    }

                    var hierarchyId = DteHelpers.GetHierarchyId(project);
                    if (hierarchyId == null)
                    {
                        TraceUtility.TraceInformation(
                            "Hierarchy ID for project {0} cannot be found.", doc.Project.Id);
                        return false;
                    }
                    return activeHierarchyId == hierarchyId;
                });

                document = this.workspace.Value.CurrentSolution.GetDocument(documentId);
            }
            return document;
        }

        /// <summary>
        /// Builds a fresh semantic model from the given compilation for the tree instead of taking
        /// one from the caller, so the tree must belong to that compilation. The adapter is chosen
        /// from the root node, so the tree's language decides how elements are found. The adapter
        /// fills the builder, and Build produces the returned collection.
        /// </summary>
        public ICollection<EnhancedCodeElement> GetEnhancedCodeElements(IFindAspectReferences aspectReferencesFinder, SyntaxTree syntaxTree,
            Compilation compilation, string activeProjectName, CancellationToken cancellationToken)
        {
            // Gets the syntax root with the cancellation token, which is also passed into the
            // adapter's walk.
            var root = syntaxTree.GetRoot(cancellationToken);
            var languageAdapter = RoslynLanguageAdapterFactory.Create(root);
            var result = new RoslynEnhancedCodeElementsBuilder(aspectReferencesFinder, activeProjectName);

            languageAdapter.PopulateEnhanceCodeElements(root, compilation.GetSemanticModel(syntaxTree),
                result, cancellationToken);

            return result.Build();
        }
    }
}

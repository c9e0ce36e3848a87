/*
 * Finds the code elements that aspects enhance in one open editor document, using the Roslyn
 * workspace of Visual Studio. GetEnhancedCodeElementsAsync returns an empty collection when the
 * buffer is too large or when the document, semantic model, syntax tree, compilation or active
 * project target is missing. Otherwise it resolves the workspace document that matches the active
 * project target and passes its syntax tree and compilation to the static GetEnhancedCodeElements.
 * That method has a language adapter fill a builder. Changed tells consumers to rescan, both after
 * initialization and whenever the workspace service reports a solution update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Text;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public partial class RoslynCodeParsingService : AsyncInitializedObject, ICodeParsingService 
    {
        [Reference]
        private IWorkspaceService modelService;

        [Reference]
        private VisualStudioWorkspace workspace;

        /// <summary>
        /// Counted in characters of the current snapshot: the limit is 1,048,576, so a buffer of
        /// 1,048,577 characters yields an empty result.
        /// </summary>
        private const int bufferLengthLimit = 1024 * 1024; // Prevents a semantic model to be built for a too large buffer.

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Changed is raised once right away, and the handler then re-raises it on every
            // SolutionUpdated; the lambda captures this, so the event source keeps this service
            // reachable.
            this.Changed?.Invoke(this, EventArgs.Empty);
            this.modelService.SolutionUpdated += ( o, a ) => this.Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public async Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElementsAsync(PsDocumentInfo documentInfo, CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            // When the buffer or its snapshot is null, the size check is skipped and the scan goes
            // on.
            if ( documentInfo.TextBuffer.Value?.CurrentSnapshot != null && documentInfo.TextBuffer.Value.CurrentSnapshot.Length > bufferLengthLimit )
            {
                TraceUtility.TraceInformation("Buffer is too large: {0} characters", documentInfo.TextBuffer.Value.CurrentSnapshot.Length);
                return Array.Empty<EnhancedCodeElement>();
            }

            // Null when the solution is unavailable, no document has this file path, or several do
            // and none matches the active target.
            var document = this.GetActiveDocument(documentInfo);

            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");
                return Array.Empty<EnhancedCodeElement>();
            }
            
            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);

            if ( semanticModel == null )
            {
                TraceUtility.TraceInformation( "Semantic model not available." );
                return Array.Empty<EnhancedCodeElement>();
            }

            var syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);

            if ( syntaxTree == null )
            {
                TraceUtility.TraceInformation("Syntax tree not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            if ( semanticModel.Compilation == null )
            {
                TraceUtility.TraceInformation("Compilation not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            var activeProject = documentInfo.Project.ActiveProjectTarget;

            if (activeProject == null)
            {
                TraceUtility.TraceInformation("No active project target.");
                return Array.Empty<EnhancedCodeElement>();
            }

            // Only the synchronous scan is timed; the awaited model and tree retrieval above are
            // excluded.
            var stopwatch = Stopwatch.StartNew();

            // The workspace service's solution is passed as the aspect reference finder that the
            // builder uses.
            var elements = GetEnhancedCodeElements(
                this.modelService.Solution,
                syntaxTree,
                semanticModel.Compilation, 
                activeProject.Id,
                cancellationToken );
            
            stopwatch.Stop();

            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);

            return elements;
        }

        public event EventHandler Changed;

        /// <summary>
        /// Maps the editor file to a Roslyn document; a file shared by several projects or target
        /// frameworks yields several document ids, which must be narrowed to the active target.
        /// </summary>
        private Document GetActiveDocument(PsDocumentInfo documentInfo)
        {
            if (this.workspace.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("CurrentSolution not available.");
                return null;
            }

            var documentIds = this.workspace.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName);

            if (documentIds.Length > 1)
            {
                var activeProject = documentInfo.Project.ActiveProjectTarget;

                if (activeProject == null)
                {
                    TraceUtility.TraceInformation("No active project target for document '{0}'.", documentInfo.FileName);
                    return null;
                }

                // SingleOrDefault throws if two documents match the active target; when none
                // match, activeDocumentId stays null.
                var activeDocumentId = documentIds
                    .Where(id => id != null)
                    .SingleOrDefault(id =>
                    {
                        var document = this.workspace.CurrentSolution.GetDocument(id);

                        if (document == null)
                        {
                            TraceUtility.TraceInformation("Document {0} cannot be found.", id);
                            return false;
                        }

                        if (document.Project == null)
                        {
                            TraceUtility.TraceInformation("Project for document {0} cannot be found.", id);
                            return false;
                        }

                        // Project paths are compared ordinally and case-insensitively, so paths
                        // differing only in letter case still count as the same project.
                        if (String.Compare(activeProject.Project.FilePath, document.Project.FilePath, StringComparison.OrdinalIgnoreCase) != 0)
                            return false;

                        var targetFramework = document.Project.GetTargetFramework();

                        // Unlike the path check, this comparison is case-sensitive, so aliases
                        // must match exactly in case.
                        return String.Compare(activeProject.TargetFrameworkAlias , targetFramework) == 0;
                    });

                return this.workspace.CurrentSolution.GetDocument(activeDocumentId);
            }
            else
            {
                // With no ids FirstOrDefault gives null; with exactly one, that document is used
                // regardless of the active target.
                return this.workspace.CurrentSolution.GetDocument( documentIds.FirstOrDefault() );
            }
        }

        /// <summary>
        /// Static, so it runs with any reference finder and compilation without needing the
        /// service's workspace state; the language adapter is chosen from the syntax root, and it
        /// reports elements to the builder, whose Build produces the result.
        /// </summary>
        public static ICollection<EnhancedCodeElement> GetEnhancedCodeElements(
            IFindAspectReferences aspectReferencesFinder, 
            SyntaxTree syntaxTree, 
            Compilation compilation,
            PsProjectTargetId activeProject,
            CancellationToken cancellationToken)
        {
            var syntaxRoot = syntaxTree.GetRoot(cancellationToken);
            var languageAdapter = RoslynLanguageService.GetLanguageAdapter(syntaxRoot);
            var builder = new RoslynEnhancedCodeElementsBuilder(aspectReferencesFinder, activeProject);
            // A semantic model for this tree is taken from the compilation that is passed in, so
            // callers only need to supply a compilation that contains syntaxTree.
            languageAdapter.PopulateEnhanceCodeElements(syntaxRoot, compilation.GetSemanticModel(syntaxTree),
                builder, cancellationToken);

            return builder.Build();
        }
    }
}

/*
 * Finds the code elements that aspects enhance in the document shown in a text view, and tells
 * listeners when those results may be stale. GetEnhancedCodeElementsAsync checks the buffer size,
 * then resolves the open Roslyn document, its semantic model, syntax tree and compilation, and the
 * matching project target in the workspace solution. It returns an empty collection as soon as any
 * of these is missing. The static GetEnhancedCodeElements then has a language adapter walk the
 * syntax tree into a builder. Changed fires once when initialization runs and again on every
 * workspace solution update.
 */
using Microsoft.CodeAnalysis;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Settings;
using Microsoft.CodeAnalysis.Text;
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public class RoslynCodeParsingService : AsyncInitializedObject, ICodeParsingService
    {
        private IPostSharpWorkspace postSharpWorkspace;
        /// <summary>
        /// 1024 * 1024 is 1,048,576 characters; a snapshot longer than this yields an empty result.
        /// </summary>
        private const int bufferLengthLimit = 1024 * 1024; // the length limit to buffer without parsing

        /// <summary>
        /// Raises Changed right away so listeners query once initialization has run, then relays
        /// every SolutionUpdated as Changed; no asynchronous work is done, so a completed task is
        /// returned.
        /// </summary>
        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.Changed?.Invoke(this, EventArgs.Empty);
            this.PostSharpWorkspace.SolutionUpdated += (o, a) => this.Changed?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public async Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElementsAsync(IWpfTextView view, CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            if (view.TextBuffer?.CurrentSnapshot != null && view.TextBuffer.CurrentSnapshot.Length > bufferLengthLimit)
            {
                // The buffer is too long, we cancel the scan in order not to AV in Roslyn.
                TraceUtility.TraceInformation("Buffer is too large: {0} characters", view.TextBuffer.CurrentSnapshot.Length);
                return new EnhancedCodeElement[0];
            }

            // This method is actually not specific to Roslyn and should move somewhere else in the future.
            var document = view.TextBuffer.CurrentSnapshot.GetOpenDocumentInCurrentContextWithChanges();
            // Each unavailable prerequisite ends the scan with an empty collection rather than
            // null, so callers can always enumerate the result.
            if (document == null)
            {
                TraceUtility.TraceInformation("Document not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            var semanticModel = await document.GetSemanticModelAsync(cancellationToken);

            if (semanticModel == null)
            {
                TraceUtility.TraceInformation("Semantic model not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            var syntaxTree = await document.GetSyntaxTreeAsync(cancellationToken);

            if (syntaxTree == null)
            {
                TraceUtility.TraceInformation("Syntax tree not available.");
                return Array.Empty<EnhancedCodeElement>();
            }

            if (semanticModel.Compilation == null)
            {
                TraceUtility.TraceInformation("Compilation not available.");
                return Array.Empty<EnhancedCodeElement>();

            }

            var solution = this.PostSharpWorkspace.Solution;

            if (solution == null)
            {
                TraceUtility.TraceInformation("PostSharp solution invalidated.");
                return Array.Empty<EnhancedCodeElement>();
            }
            
            // The Roslyn project id of the document selects the project target whose id is passed
            // to the builder.
            var activeProject = solution.ProjectTargetsByRoslynId[document.Project.Id];

            if (activeProject == null)
            {
                TraceUtility.TraceInformation("No active project target.");
                return Array.Empty<EnhancedCodeElement>();
            }

            // Only the synchronous tree walk is timed; the awaited model and tree lookups above
            // are excluded.
            var stopwatch = Stopwatch.StartNew();
            var codeElements = GetEnhancedCodeElements(PostSharpWorkspace.Solution, syntaxTree, semanticModel.Compilation, activeProject.Id, cancellationToken);
            stopwatch.Stop();
            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);

            return codeElements;
        }

        public event EventHandler Changed;


        private IPostSharpWorkspace PostSharpWorkspace
        {
            get { return this.postSharpWorkspace; }
            set { this.postSharpWorkspace = value; }
        }

        /// <summary>
        /// Static, so it works from a syntax tree and compilation without a service instance. The
        /// adapter is chosen from the tree root, walks the tree with a semantic model taken from
        /// the compilation for this tree, and feeds the builder; Build returns the collected
        /// elements.
        /// </summary>
        public static ICollection<EnhancedCodeElement> GetEnhancedCodeElements(
            IFindAspectReferences aspectReferencesFinder,
            SyntaxTree syntaxTree,
            Compilation compilation,
            PsProjectTargetId activeProject,
            CancellationToken cancellationToken)
        {
            SyntaxNode root = syntaxTree.GetRoot(cancellationToken);
            RoslynLanguageAdapter adapter = RoslynLanguageService.GetLanguageAdapter(root);
            RoslynEnhancedCodeElementsBuilder eceBuilder = new RoslynEnhancedCodeElementsBuilder(aspectReferencesFinder, activeProject);
            adapter.PopulateEnhanceCodeElements(root, compilation.GetSemanticModel(syntaxTree), eceBuilder, cancellationToken);

            return eceBuilder.Build();
        }
    }
}

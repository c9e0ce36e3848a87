/*
 * Finds the code elements of an open document that the model marks as enhanced, using the
 * document's Visual Studio file code model. GetEnhancedCodeElements first rejects oversized
 * buffers and documents without a code model. It then picks a language adapter from the model's
 * language GUID and has it walk each top-level code element into a CodeElementVisitor. The visitor
 * records each visited element, with its project's assembly name and location, and builds the
 * result. The work runs synchronously, and the returned task is already completed.
 */
using EnvDTE;
using PostSharp.Extensibility;
using PostSharp.Extensibility.Tasks;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Build;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VSLangProj;
using Process = System.Diagnostics.Process;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    [Export(typeof(ICodeParsingService))]
    internal class CodeParsingService : ICodeParsingService
    {
        [Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        [Reference]
        private readonly IModelService modelService;

        [ImportingConstructor]
        public CodeParsingService(ILanguageAdapterFactory languageAdapterFactory, IModelService modelService)
        {
            this.languageAdapterFactory = languageAdapterFactory;
            this.modelService = modelService;
        }

        /// <summary>
        /// Always returns true, and any exception from the scan propagates to the caller. Because
        /// GetEnhancedCodeElements finishes its work before returning, reading Result does not wait
        /// on pending work.
        /// </summary>
        public bool TryGetEnhancedCodeElements(
            DocumentInfo document,
            CancellationToken cancellationToken,
            out ICollection<EnhancedCodeElement> enhancedElements)
        {
            enhancedElements = this.GetEnhancedCodeElements(document, CancellationToken.None).Result;
            return true;
        }

        /// <summary>
        /// Equal to 128 × 1024 characters; buffers longer than this are skipped rather than
        /// scanned.
        /// </summary>
        private const int bufferLengthLimit = 131072;

        public Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElements(
            DocumentInfo document,
            CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            // The size check only applies when a buffer and snapshot exist; otherwise scanning
            // continues to the code model check.
            if (document.TextBuffer.Value != null && document.TextBuffer.Value.CurrentSnapshot != null &&
                document.TextBuffer.Value.CurrentSnapshot.Length > bufferLengthLimit)
            {
                TraceUtility.TraceInformation("Buffer is too large: {0} characters",
                    document.TextBuffer.Value.CurrentSnapshot.Length);
                return
                    Task<ICollection<EnhancedCodeElement>>.FromResult<ICollection<EnhancedCodeElement>>(
                        new EnhancedCodeElement[] {});
            }

            // A document with no active file code model has nothing to scan, so it yields an empty
            // collection.
            var fileCodeModel = document.GetActiveFileCodeModel();
            if (fileCodeModel == null)
                return
                    Task<ICollection<EnhancedCodeElement>>.FromResult<ICollection<EnhancedCodeElement>>(
                        new EnhancedCodeElement[] {});

            try
            {
                var stopwatch = Stopwatch.StartNew();
                int retries = 0;
                while (true)
                {
                    // The solution is read again on every attempt, so a retry builds against the
                    // model's current solution.
                    var solution = this.modelService.Solution;

                    try
                    {
                        // The code model reports its language as a GUID string, which selects the
                        // adapter; an unsupported language gives a null adapter.
                        var adapter = this.languageAdapterFactory.GetLanguageAdapter(new Guid(fileCodeModel.Language));
                        if (adapter != null)
                        {
                            // A fresh visitor per attempt ensures that elements gathered by a
                            // failed attempt are discarded.
                            CodeElementVisitor visitor = new CodeElementVisitor(solution);
                            foreach (var codeElement in fileCodeModel.CodeElements.GetSafeEnumerable())
                            {
                                try
                                {
                                    adapter.VisitCodeElement(codeElement, visitor);
                                }
                                catch (TransientCodeModelException ex)
                                {
                                    // A transient failure skips only that element; the remaining
                                    // top-level elements are still visited and the partial result
                                    // is returned.
                                    TraceUtility.TraceError(
                                        ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString());
                                }
                            }

                            var result = visitor.Build();
                            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})",
                                stopwatch.Elapsed);
                            return Task<ICollection<EnhancedCodeElement>>.FromResult<ICollection<EnhancedCodeElement>>(
                                        result);
                        }

                        // With no adapter for the language, the document is treated as having no
                        // enhanced elements.
                        return Task<ICollection<EnhancedCodeElement>>.FromResult<ICollection<EnhancedCodeElement>>(
                                    new EnhancedCodeElement[] {});
                    }
                    catch (InvalidOperationException)
                    {
                        // Sometimes, more precisely sometimes when the application is being restarted after an upgrade,
                        // FileCodeModel.CodeElements throws an exception indicating that the object has been disconnected
                        // from its source. We'll retry three times in this case.
                        if (retries >= 3)
                        {
                            // The first attempt runs with retries at 0, so the exception
                            // propagates on the fourth consecutive failure, when retries has
                            // reached 3.
                            throw;
                        }
                    }

                    retries++;
                }
            }
            catch (ObjectDisposedException)
            {
                // When the solution closes and re-opens, FileCodeModel is replaced by a new object.
                // The previous one has ObjectDisposedException 
                return
                    Task<ICollection<EnhancedCodeElement>>.FromResult<ICollection<EnhancedCodeElement>>(
                        new EnhancedCodeElement[] {});
            }
        }

        /// <summary>
        /// Collects elements reported by a language adapter into the builder's state until Build is
        /// called.
        /// </summary>
        [ThreadAffine]
        private class CodeElementVisitor : EnhancedCodeElementsBuilder, ICodeElementVisitor
        {
            [Reference]
            private readonly SolutionInfo solution;

            [Child(ItemsRelationship = RelationshipKind.Reference)]
            private AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements;

            public CodeElementVisitor(SolutionInfo solution)
            {
                this.solution = solution;
            }

            /// <summary>
            /// Returns false, recording nothing, when the element's project or its assembly name
            /// cannot be found. For example, an element outside any project gives a null project,
            /// so GetProjectAssemblyName returns null.
            /// </summary>
            bool ICodeElementVisitor.VisitCodeElement(string codeElementName, CodeElement codeElement,
                string semantic, ICodeLocator codeLocator)
            {
                TraceUtility.TraceInformation("Scanning code element {0} of type {1}.", codeElementName,
                    codeElement.Kind);
                var projectAssemblyName = this.GetProjectAssemblyName(codeElement);

                if (projectAssemblyName == null)
                    return false;

                // Without a locator the element is still recorded, with a null location.
                var location = codeLocator == null ? null : codeLocator.GetCodeLocation(codeElement);
                this.AddElement(codeElementName, semantic, null, location, false, projectAssemblyName, this.solution);

                return true;
            }

            /// <summary>
            /// Hidden elements have no code element of their own, so both the project and the
            /// location come from the parent element. The result is always true, and the assembly
            /// name is passed on even when it is null.
            /// </summary>
            bool ICodeElementVisitor.VisitHiddenCodeElement(string codeElementName, string parentCodeElementName,
                CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic,
                string codeElementDisplayName)
            {
                TraceUtility.TraceInformation("Scanning hidden code element {0}.", codeElementName);
                var projectAssemblyName = this.GetProjectAssemblyName(parentCodeElement);
                var location = parentCodeLocator == null ? null : parentCodeLocator.GetCodeLocation(parentCodeElement);
                this.AddHiddenElement(codeElementName, parentCodeElementName, location, semantic, codeElementDisplayName,
                    projectAssemblyName, this.solution);
                return true;
            }

            /// <summary>
            /// Returns null when the element has no project, which is how VisitCodeElement detects
            /// elements it cannot attribute to an assembly.
            /// </summary>
            private string GetProjectAssemblyName(CodeElement codeElement)
            {
                Project project = codeElement.GetProject();
                if (project == null)
                    return null;
                return project.GetAssemblyName();
            }
        }
    }
}

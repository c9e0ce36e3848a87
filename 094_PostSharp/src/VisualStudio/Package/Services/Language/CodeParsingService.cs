/*
 * Scans the active document's code model for code elements and hidden elements and returns them as
 * a collection of enhanced code elements. GetEnhancedCodeElements first returns an empty result
 * for oversized buffers or documents with no code model. It then picks a language adapter from the
 * code model's language GUID and lets it walk the top-level code elements, feeding each one to a
 * CodeElementVisitor. The visitor resolves each element's project assembly name and text range and
 * adds an entry through the inherited builder methods. A read of the solution that fails with
 * InvalidOperationException is retried with fresh state up to three times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using VSConstants = Microsoft.VisualStudio.VSConstants;

namespace PostSharp.VisualStudio.Package.Services.Language
{
    [ImmutableAttribute]
    [Export( typeof(ICodeParsingService) )]
    internal partial class CodeParsingService : ICodeParsingService
    {
        /// <summary>
        /// Character limit on the current snapshot; a snapshot of 131073 characters is not scanned
        /// and yields an empty collection.
        /// </summary>
        private const int bufferLengthLimit = 131072;

        [Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;

        [Reference]
        private readonly IModelService modelService;

        /// <summary>
        /// Stores the injected adapter factory and model service, which the scan reads on every
        /// call.
        /// </summary>
        protected CodeParsingService(ILanguageAdapterFactory languageAdapterFactory, IModelService modelService)
        {
            this.languageAdapterFactory = languageAdapterFactory;
            this.modelService = modelService;
        }

        /// <summary>
        /// Blocks on the task and passes CancellationToken.None instead of the caller's token, so
        /// the scan cannot be cancelled from here. It returns true whenever GetEnhancedCodeElements
        /// returns without throwing.
        /// </summary>
        public bool TryGetEnhancedCodeElements(DocumentInfo document, CancellationToken cancellationToken,
                                               out ICollection<EnhancedCodeElement> enhancedElements)
        {
            enhancedElements = this.GetEnhancedCodeElements(document, CancellationToken.None).Result;
            return true;
        }

        /// <summary>
        /// Does all work on the calling thread, and every exit hands back an already completed task
        /// from Task.FromResult.
        /// </summary>
        public Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElements(DocumentInfo document,
                                                                               CancellationToken cancellationToken)
        {
            
            HQ.TraceUtility.TraceInformation( "Scanning enhanced code elements." );

            // The size check is skipped when the buffer or its snapshot is null, so such documents
            // still go on to the code-model lookup.
            if ( document.TextBuffer != null && document.TextBuffer.CurrentSnapshot != null && document.TextBuffer.CurrentSnapshot.Length > bufferLengthLimit)
            {
                HQ.TraceUtility.TraceInformation( "Buffer is too large: {0} characters", document.TextBuffer.CurrentSnapshot.Length );
              
                return Task.FromResult( (ICollection<EnhancedCodeElement>) new EnhancedCodeElement[0] );

            }

            // A document without a code model yields an empty collection.
            FileCodeModel fileCodeModel = document.GetActiveFileCodeModel();
            if (fileCodeModel == null)
            {
                return Task.FromResult((ICollection<EnhancedCodeElement>)new EnhancedCodeElement[0]);
            }

            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();

                // Attempt counter: attempts 0 through 2 that throw InvalidOperationException loop
                // again, and attempt 3 rethrows, so there are at most four tries.
                for (int i = 0; ; i++)
                {
                    // The solution is read again on each attempt, so a retry uses the model
                    // service's current solution.
                    SolutionInfo solution = this.modelService.Solution;

                    try
                    {
                        ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( new Guid(fileCodeModel.Language ) );

                        // A null adapter means no adapter is registered for this language, and the
                        // result is empty rather than an error.
                        if (languageAdapter != null)
                        {
                            // A new visitor on each attempt drops any entries collected by a
                            // failed attempt.
                            CodeElementVisitor visitor = new CodeElementVisitor(solution);

                            foreach (CodeElement codeElement in fileCodeModel.CodeElements.GetSafeEnumerable())
                            {
                                try
                                {
                                    // A TransientCodeModelException only skips this element after
                                    // tracing it; the loop continues with the remaining elements.
                                    languageAdapter.VisitCodeElement(codeElement, visitor);
                                }
                                catch (TransientCodeModelException e)
                                {
                                    HQ.TraceUtility.TraceError((e.InnerException != null ? e.InnerException.ToString() : e.ToString()));
                                }
                            }

                            // Build turns everything added through AddElement and AddHiddenElement
                            // into the returned collection.
                            var enhancedCodeElements = visitor.Build();
                            HQ.TraceUtility.TraceInformation( "Enhanced code elements scan finished ({0})", stopwatch.Elapsed );
                            
                            return Task.FromResult(enhancedCodeElements);
                        }

                        return Task.FromResult((ICollection<EnhancedCodeElement>)new EnhancedCodeElement[0]);
                    }
                    catch (InvalidOperationException)
                    {
                        // Only the fourth failure propagates; earlier ones fall through to the
                        // next loop iteration.
                        if (i >= 3)
                        {
                            throw;
                        }
                    }
                }

            }
            catch (ObjectDisposedException)
            {
                // It's ok.
                return Task.FromResult((ICollection<EnhancedCodeElement>)new EnhancedCodeElement[0]);
            }
        }

        [ThreadAffine]
        private partial class CodeElementVisitor : EnhancedCodeElementsBuilder, ICodeElementVisitor
        {
            /// <summary>
            /// Passed to every AddElement and AddHiddenElement call as the solution the entries
            /// belong to.
            /// </summary>
            [Reference]
            private readonly SolutionInfo solution;

            [Child( ItemsRelationship = RelationshipKind.Weak )]
            private AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements;

            /// <summary>
            /// Returns false and adds nothing when the element has no project. Otherwise it records
            /// the element with a text range, which is null when no locator is given.
            /// </summary>
            bool ICodeElementVisitor.VisitCodeElement(string codeElementName, CodeElement codeElement, string semantic,
                                                      ICodeLocator codeLocator)
            {
                HQ.TraceUtility.TraceInformation( "Scanning code element {0} of type {1}.", codeElementName, codeElement.Kind );
                string projectAssemblyName = this.GetProjectAssemblyName(codeElement);

                if (projectAssemblyName == null)
                {
                    return false;
                }
                
                TextBufferRange textRange = codeLocator == null ? null : codeLocator.GetCodeLocation(codeElement);
                this.AddElement(
                    codeElementName,
                    semantic,
                    null,
                    textRange,
                    false,
                    projectAssemblyName,
                    this.solution
                    );

                return true;
            }

            /// <summary>
            /// Unlike VisitCodeElement, it does not check the assembly name for null. It always
            /// adds the entry and returns true, taking the project and text range from the parent
            /// element.
            /// </summary>
            bool ICodeElementVisitor.VisitHiddenCodeElement(string codeElementName, string parentCodeElementName,
                                                            CodeElement parentCodeElement,
                                                            ICodeLocator parentCodeLocator, string semantic,
                                                            string codeElementDisplayName)
            {
                HQ.TraceUtility.TraceInformation( "Scanning hidden code element {0}.", codeElementName );
                string projectAssemblyName = this.GetProjectAssemblyName(parentCodeElement);
                TextBufferRange textRange = parentCodeLocator == null
                                                ? null
                                                : parentCodeLocator.GetCodeLocation(parentCodeElement);
                this.AddHiddenElement(codeElementName, parentCodeElementName, textRange, semantic,
                    codeElementDisplayName, projectAssemblyName, this.solution);

                return true;
            }

            /// <summary>
            /// Returns null when the element has no project, which is the case VisitCodeElement
            /// uses to reject the element.
            /// </summary>
            private string GetProjectAssemblyName(CodeElement codeElement)
            {
                Project codeElementProject = codeElement.GetProject();

                if (codeElementProject == null)
                {
                    return null;
                }
                return codeElementProject.GetAssemblyName();
            }
        }
    }
}

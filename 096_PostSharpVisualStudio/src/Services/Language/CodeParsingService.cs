/*
 * Scans the code model of an open document and turns its code elements into a collection of
 * EnhancedCodeElement values, exported through MEF as ICodeParsingService. A language adapter,
 * chosen by the file code model's language GUID, walks each top-level code element and calls back
 * into a private visitor. For each visible or hidden element, the visitor resolves the owning
 * project's assembly name and adds the element to a builder, whose Build produces the result. All
 * work runs synchronously, and the result is wrapped in an already-completed Task. Oversized
 * buffers, missing code models, unknown languages and disposed objects all yield an empty
 * collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    [Export(typeof(ICodeParsingService))]
    [Immutable]
    internal class CodeParsingService : ICodeParsingService, IAttachable
    {
        [PostSharp.Patterns.Model.Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        [PostSharp.Patterns.Model.Reference]
        private readonly IModelService modelService;
        /// <summary>
        /// Size cap in characters of the current snapshot: 128*1024 = 131072, so a 131073-character
        /// buffer is skipped without visiting anything, while exactly 131072 is still scanned.
        /// </summary>
        private const int bufferLengthLimit = 128*1024;

        [ImportingConstructor]
        public CodeParsingService( ILanguageAdapterFactory languageAdapterFactory, IModelService modelService )
        {
            this.languageAdapterFactory = languageAdapterFactory;
            this.modelService = modelService;
        }

        public bool TryGetEnhancedCodeElements( DocumentInfo document, CancellationToken cancellationToken,
                                                out ICollection<EnhancedCodeElement> enhancedElements )
        {
            // Result does not wait here, since every return path of GetEnhancedCodeElements is a
            // Task.FromResult; this method always returns true, and exceptions from the scan are
            // thrown directly because that method is not async.
            enhancedElements = this.GetEnhancedCodeElements( document, CancellationToken.None ).Result;
            return true;
        }

        public Task<ICollection<EnhancedCodeElement>> GetEnhancedCodeElements( DocumentInfo document, CancellationToken cancellationToken )
        {
            TraceUtility.TraceInformation("Scanning enhanced code elements.");

            // The null checks let a document without a text buffer or snapshot skip the size test
            // and go on to the code-model path.
            if (document.TextBuffer.Value != null && document.TextBuffer.Value.CurrentSnapshot != null &&
                document.TextBuffer.Value.CurrentSnapshot.Length > bufferLengthLimit)
            {
               TraceUtility.TraceInformation("Buffer is too large: {0} characters", document.TextBuffer.Value.CurrentSnapshot.Length);
                return Task.FromResult( (ICollection<EnhancedCodeElement>) new EnhancedCodeElement[0] );
            }

            FileCodeModel fileCodeModel = document.GetActiveFileCodeModel();

            // With no active code model there is nothing to walk, so an empty array is returned.
            if ( fileCodeModel == null )
                return Task.FromResult( (ICollection<EnhancedCodeElement>) new EnhancedCodeElement[0] );

            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                int numRetries = 0;
                while ( true )
                    // This outer retry loop is here because some API calls appear flaky in that they return NullRef or not found errors
                    // out of the blue. As far as we know they are transient so the safest bet seems to be to just reiterate. 
                    // This is here as opposed to being a few lower in the logic so that we make sure we reacquire all the enumerators and so on.
                {
                    // The solution is re-read on every attempt, so a retry works against the
                    // current model, and the visitor passes this same instance to every element it
                    // adds.
                    SolutionInfo solution = this.modelService.Solution;
                    try
                    {
                        // The Language property is parsed as a GUID; a language without an adapter
                        // gives an empty collection rather than an error.
                        ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );
                        if ( languageAdapter != null )
                        {
                            CodeElementVisitor codeElementVisitor = new CodeElementVisitor( solution );
                            // Each element gets its own try, so a transient failure on one element
                            // drops only that element while the rest of the file is still visited.
                            foreach ( CodeElement codeElement in fileCodeModel.CodeElements.GetSafeEnumerable() )
                                try
                                {
#pragma warning disable VSTHRD102
                                    languageAdapter.VisitCodeElement( codeElement, codeElementVisitor );
#pragma warning restore VSTHRD102
                                }
                                catch ( TransientCodeModelException e )
                                {
                                    // The inner exception is traced when present, since it carries
                                    // the underlying code-model failure.
                                    TraceUtility.TraceError(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
                                    // We don't report it because this happens on a background thread and PostSharp's automatic report
                                    // will not work in this situation.
                                }
                            // Build runs once, after every top-level element has been visited.
                            ICollection<EnhancedCodeElement> codeElements = codeElementVisitor.Build();

                            TraceUtility.TraceInformation("Enhanced code elements scan finished ({0})", stopwatch.Elapsed);
                            return Task.FromResult( codeElements );
                        }
                        return Task.FromResult( (ICollection<EnhancedCodeElement>) new EnhancedCodeElement[0] );
                    }
                    catch ( InvalidOperationException )
                    {
                        // Retries allow four attempts in all: failures with numRetries at 0, 1 and
                        // 2 loop again, and a fourth failure with numRetries at 3 is rethrown.
                        if( numRetries >= 3)
                            throw;
                    }
                    numRetries++;
                }
            }
            catch ( ObjectDisposedException )
            {
                // Disposal at any point, including mid-retry, ends the scan with an empty
                // collection instead of retrying.
                return Task.FromResult( (ICollection<EnhancedCodeElement>) new EnhancedCodeElement[0] );
            }
        }

        [ThreadAffine]
       private partial class CodeElementVisitor : EnhancedCodeElementsBuilder, ICodeElementVisitor
        {
            [PostSharp.Patterns.Model.Reference]
            private readonly SolutionInfo solution;
            
            [Child(ItemsRelationship = RelationshipKind.Owned)]
            private AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements;

            bool ICodeElementVisitor.VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic,
                                                       ICodeLocator codeLocator )
            {
                TraceUtility.TraceInformation( "Scanning code element {0} of type {1}.", codeElementName, codeElement.Kind );
                string assemblyName = this.GetProjectAssemblyName(codeElement);
                // An element whose project cannot be resolved is not added, and false is returned
                // to the adapter.
                if ( assemblyName == null )
                    return false;
                // Without a locator the range is null, and the element is still added with no text
                // location.
                TextBufferRange textRange = codeLocator?.GetCodeLocation( codeElement );

                this.AddElement( codeElementName, semantic, null, textRange, false, assemblyName, this.solution, null );
                return true;
            }

            bool ICodeElementVisitor.VisitHiddenCodeElement( string codeElementName, string parentCodeElementName, CodeElement parentCodeElement,
                                                             ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
            {
                TraceUtility.TraceInformation( "Scanning hidden code element {0}.", codeElementName );
                // Unlike VisitCodeElement, a null assembly name does not stop the hidden element
                // from being added, and the location recorded is the parent's.
                string assemblyName = this.GetProjectAssemblyName(parentCodeElement);
                TextBufferRange parentTextRange = parentCodeLocator?.GetCodeLocation( parentCodeElement );

                this.AddHiddenElement( codeElementName, parentCodeElementName, parentTextRange, semantic, codeElementDisplayName, assemblyName, this.solution );
                return true;
            }

            private string GetProjectAssemblyName( CodeElement codeElement )
            {
                // A null project means no assembly name; otherwise DteHelpers derives the name
                // from the project.
                Project project = codeElement.GetProject();

                if ( project == null )
                    return null;

                return DteHelpers.GetAssemblyName( project );
            }
        }
    }
}

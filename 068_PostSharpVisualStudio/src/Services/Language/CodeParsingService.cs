/*
 * Builds, for one Visual Studio file code model, the list of code elements that have matching
 * aspect references in the current solution. GetEnhancedCodeElements picks a language adapter from
 * the file's language GUID and gives it each top-level code element. The adapter calls back into
 * the private visitor. The visitor looks up aspect references by element name, keeps those whose
 * semantic matches, and caches one EnhancedCodeElement per name. Hidden elements are attached as
 * children of their parent's entry, and that parent entry is created even when the parent has no
 * aspects.
 */
namespace PostSharp.VisualStudio.Services.Language
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using EnvDTE;
    using PostSharp.HQ;
    using PostSharp.VisualStudio.Model.Aspects;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Utils;

    [Export( typeof (ICodeParsingService) )]
    internal class CodeParsingService : ICodeParsingService
    {
        /// <summary>
        /// Injected by MEF and used to resolve the adapter for the file's language GUID.
        /// </summary>
        [Import]
        private ILanguageAdapterFactory languageAdapterFactory;

        [Import]
        private IModelService modelService;

        public ICollection<EnhancedCodeElement> GetEnhancedCodeElements( FileCodeModel fileCodeModel )
        {
            // Retry counter: an InvalidOperationException is swallowed while i is 0, 1 or 2 and
            // rethrown when i is 3, so there are at most four attempts.
            for ( int i = 0;; i++ )
            {
                try
                {
                    // Read inside the try, so each attempt gets the solution again.
                    SolutionInfo solution = this.modelService.Solution;
                    ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );

                    // A language with no adapter yields an empty array, not null.
                    if ( languageAdapter == null )
                        return new EnhancedCodeElement[0];

                    // A new visitor per attempt, so a retried pass starts with no entries left
                    // from the failed one.
                    CodeElementVisitor codeElementVisitor = new CodeElementVisitor( solution );

                    foreach ( CodeElement codeElement in fileCodeModel.CodeElements.GetSafeEnumerable() )
                    {
                        // A transient failure on one element is traced and skipped, and the
                        // remaining elements are still visited.
                        try
                        {
                            languageAdapter.VisitCodeElement( codeElement, codeElementVisitor );
                        }
                        catch ( TransientCodeModelException ex )
                        {
                            TraceUtility.TraceError( ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString() );
                        }
                    }

                    // The dictionary's value collection: one entry per distinct element name.
                    return codeElementVisitor.EnhancedCodeElements;
                }
                catch ( ObjectDisposedException )
                {
                    // A disposed code model gives an empty result at once and is not retried.
                    return new EnhancedCodeElement[0];
                }
                catch ( InvalidOperationException )
                {
                    if ( i >= 3 )
                        throw;
                }
            }
        }

        private class CodeElementVisitor : ICodeElementVisitor
        {
            private readonly SolutionInfo solution;

            /// <summary>
            /// Keyed by code element name; the first call for a name fixes its entry, and later
            /// calls with another semantic or locator get the cached one.
            /// </summary>
            private readonly Dictionary<string, EnhancedCodeElement> enhancedCodeElements =
                new Dictionary<string, EnhancedCodeElement>();

            public CodeElementVisitor( SolutionInfo solution )
            {
                this.solution = solution;
            }

            /// <summary>
            /// Returns the cached entry, or builds and caches a new one. It returns null, without
            /// caching, when no reference matches and createIfNoAspect is false, so a later call
            /// for the same name with createIfNoAspect true can still create it.
            /// </summary>
            private EnhancedCodeElement GetEnhancedCodeElement( CodeElement codeElement, string codeElementName, string semantic,
                                                                string displayName, ICodeLocator codeLocator, bool createIfNoAspect )
            {
                EnhancedCodeElement enhancedCodeElement;

                // Check if we've already processed that element.
                if ( this.enhancedCodeElements.TryGetValue( codeElementName, out enhancedCodeElement ) )
                    return enhancedCodeElement;

                // We haven't so we need to process it now.
                IList<IAspectReference> references = this.solution.FindAspectReferences( codeElementName );

                IList<IAspectReference> filteredReferences;
                if ( references != null && references.Count > 0 )
                {
                    // Filter on the type.
                    filteredReferences = new List<IAspectReference>( references.Count );
                    foreach ( IAspectReference reference in references )
                    {
                        // A reference with a null semantic matches any semantic; when semantic is
                        // null, only null-semantic references pass.
                        if ( reference.Semantic == semantic || reference.Semantic == null )
                            filteredReferences.Add( reference );
                    }
                }
                else
                {
                    filteredReferences = null;
                }

                if ( filteredReferences == null || filteredReferences.Count == 0 )
                {
                    if ( !createIfNoAspect )
                        return null;
                }
                else
                {
                    TraceUtility.TraceInformation( "{0} aspect(s) or advice(s) found.", filteredReferences.Count );
                }

                // Hidden elements are passed a null locator, so their entries get no range.
                TextBufferRange range = codeLocator == null ? null : codeLocator.GetCodeLocation( codeElement );

                // Taken from the first matching reference; an entry created only through
                // createIfNoAspect has a null declaration and a null or empty reference list.
                DeclarationInfo declaration = filteredReferences == null || filteredReferences.Count == 0
                                                  ? null
                                                  : filteredReferences[0].TargetDeclaration;

                enhancedCodeElement = new EnhancedCodeElement( declaration, range, codeElementName, displayName, filteredReferences );

                this.enhancedCodeElements.Add( codeElementName, enhancedCodeElement );
                return enhancedCodeElement;
            }

            bool ICodeElementVisitor.VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator )
            {
                TraceUtility.TraceInformation( "Scanning code element {0} of type {1}.", codeElementName, codeElement.Kind );

                // The result is dropped; elements with no matching reference leave no entry.
                this.GetEnhancedCodeElement( codeElement, codeElementName, semantic, null, codeLocator, false );

                return true;
            }

            bool ICodeElementVisitor.VisitHiddenCodeElement( string codeElementName, string parentCodeElementName, CodeElement parentCodeElement,
                                                             ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
            {
                TraceUtility.TraceInformation( "Scanning hidden code element {0}.", codeElementName );

                EnhancedCodeElement enhancedCodeElement = this.GetEnhancedCodeElement( parentCodeElement, codeElementName, semantic,
                                                                                       codeElementDisplayName, null, false );

                // A hidden element with no matching reference leaves its parent untouched.
                if ( enhancedCodeElement == null )
                    return true;

                // createIfNoAspect is true, so a parent without aspects still gets an entry and
                // this never returns null.
                EnhancedCodeElement parent = this.GetEnhancedCodeElement( parentCodeElement, parentCodeElementName, null, null,
                                                                          parentCodeLocator, true );

                // A parent created with no references has a null declaration, so it borrows the
                // parent of the hidden element's declaration.
                if ( parent.Declaration == null )
                {
                    // The parent declaration is not known yet, so take it from the hidden element.
                    parent.Declaration = enhancedCodeElement.Declaration.Parent;
                }

                parent.Children.Add( enhancedCodeElement );

                return true;
            }

            public ICollection<EnhancedCodeElement> EnhancedCodeElements
            {
                get { return this.enhancedCodeElements.Values; }
            }
        }
    }
}

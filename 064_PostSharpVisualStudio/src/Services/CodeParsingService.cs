/*
 * Finds the code elements of one source file that have aspects or advice applied. A language
 * adapter chosen by the file's language GUID walks the file's top-level elements and reports each
 * one to a private visitor. The visitor looks up aspect references in the solution model by
 * element name, filters them by semantic, and caches one EnhancedCodeElement per name and
 * semantic. Elements with no matching reference are dropped, except a parent that must hold an
 * enhanced hidden child.
 */
#region References

using System;
using System.Collections.Generic;
using System.Diagnostics;
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;

#endregion

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Both services are fetched once, in the constructor, from the given service provider and
    /// reused on every call.
    /// </summary>
    internal class CodeParsingService : ICodeParsingService
    {
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        private readonly IModelService modelService;

        public CodeParsingService( IServiceProvider site )
        {
            ServiceProviderHelper.GetService( site, out this.modelService );
            ServiceProviderHelper.GetService( site, out this.languageAdapterFactory );
        }

        #region ICodeParsingService Members

        /// <summary>
        /// Returns an empty array when no adapter exists for the file's language, so callers never
        /// receive null. Each call builds a new visitor, so nothing is cached between calls.
        /// </summary>
        public ICollection<EnhancedCodeElement> GetEnhancedCodeElements( FileCodeModel fileCodeModel )
        {
            SolutionInfo solution = this.modelService.Solution;

            // FileCodeModel.Language is a GUID string, which is the key the factory uses to pick
            // the adapter.
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );
            if ( languageAdapter != null )
            {
                // The visitor collects results; the adapter decides which nested elements to
                // report and calls back into it.
                CodeElementVisitor visitor = new CodeElementVisitor( solution );
                foreach ( CodeElement codeElement in fileCodeModel.CodeElements )
                    languageAdapter.VisitCodeElement( codeElement, visitor );
                return visitor.EnhancedCodeElements;
            }
            
            return new EnhancedCodeElement[0];
        }

        #endregion

        /// <summary>
        /// Collects enhanced elements for a single file scan; its dictionary is the only state and
        /// lives as long as that scan.
        /// </summary>
        private class CodeElementVisitor : ICodeElementVisitor
        {
            private readonly SolutionInfo solution;
            /// <summary>
            /// Keyed by element name alone, or by name and semantic joined with a colon, so one
            /// member can have separate entries per semantic.
            /// </summary>
            private readonly Dictionary<string, EnhancedCodeElement> enhancedCodeElements = new Dictionary<string, EnhancedCodeElement>();

            public CodeElementVisitor( SolutionInfo solution )
            {
                this.solution = solution;
            }

            /// <summary>
            /// Returns the cached entry for the key if one exists; otherwise it builds an entry
            /// from the matching aspect references and caches it. When nothing matches and
            /// createIfNoAspect is false it returns null and caches nothing, so a later call may
            /// still create the entry.
            /// </summary>
            private EnhancedCodeElement GetEnhancedCodeElement( CodeElement codeElement, string codeElementName, string semantic,
                                                            string displayName, ICodeLocator codeLocator, bool createIfNoAspect )
            {
                string fullName = codeElementName;
                // For example, name "N.C.P" with semantic "get" gives the key "N.C.P:get", while a
                // null semantic leaves the key as "N.C.P".
                if ( semantic != null )
                    fullName = fullName + ":" + semantic;
                
                EnhancedCodeElement enhancedCodeElement;
                
                if ( this.enhancedCodeElements.TryGetValue( fullName, out enhancedCodeElement ) )
                    return enhancedCodeElement;

                IList<IAspectReference> aspectReferences = this.solution.FindAspectReferences( codeElementName );

                // Filter for semantic
                IList<IAspectReference> filteredReferences;
                if ( aspectReferences != null && aspectReferences.Count > 0 )
                {
                    filteredReferences = new List<IAspectReference>( aspectReferences.Count );
                    foreach ( IAspectReference aspectReference in aspectReferences )
                    {
                        // A reference with a null semantic applies to every semantic of the
                        // element. With semantic "get", references marked "get" or null are kept
                        // and one marked "set" is dropped.
                        if ( aspectReference.Semantic == semantic || aspectReference.Semantic == null )
                        {
                            filteredReferences.Add( aspectReference );
                        }
                    }
                }
                else
                {
                    filteredReferences = null;
                }


                DeclarationInfo declaration;
                if ( filteredReferences == null || filteredReferences.Count == 0 )
                {
                    // Only the parent of a hidden element asks for creation without aspects; its
                    // declaration stays null here and is filled in by the caller.
                    if ( createIfNoAspect )
                        declaration = null;
                    else
                        return null;
                }
                else
                {
                    // Only the first matching reference supplies the declaration; all matches are
                    // still kept on the entry.
                    declaration = filteredReferences[ 0 ].TargetDeclaration;
                    Trace.TraceInformation( "{0} aspect(s) or advice(s) found.", filteredReferences.Count );
                }
                
                // Hidden elements pass no locator, so their location stays null.
                TextBufferRange codeLocation = codeLocator == null ? null : codeLocator.GetCodeLocation( codeElement );
                
                enhancedCodeElement = new EnhancedCodeElement( declaration, codeLocation, codeElementName, displayName, filteredReferences );
                this.enhancedCodeElements.Add( fullName, enhancedCodeElement );
                return enhancedCodeElement;
            }

            #region ICodeElementVisitor Members

            /// <summary>
            /// Registers the element only if it has matching aspects and always returns true, so
            /// the adapter keeps visiting.
            /// </summary>
            bool ICodeElementVisitor.VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic,
                                                       ICodeLocator codeLocator )
            {
                Trace.TraceInformation( "Scanning code element {0} of type {1}.", codeElementName, codeElement.Kind );
                GetEnhancedCodeElement( codeElement, codeElementName, semantic, null, codeLocator, false );
                return true;
            }

            bool ICodeElementVisitor.VisitHiddenCodeElement( string codeElementName, string parentCodeElementName,
                                                             CodeElement parentCodeElement, ICodeLocator parentCodeLocator,
                                                             string semantic, string codeElementDisplayName )
            {

                Trace.TraceInformation( "Scanning hidden code element {0}.", codeElementName );
                // The hidden element has no CodeElement of its own, so the parent's element stands
                // in and no location is computed.
                EnhancedCodeElement codeElement = this.GetEnhancedCodeElement( parentCodeElement, codeElementName, semantic,
                    codeElementDisplayName, null, false );
                if ( codeElement != null )
                {
                    // Created even without aspects, so the parent can hold its child. It uses the
                    // child's semantic in its key.
                    EnhancedCodeElement parentEnhancedCodeElement = this.GetEnhancedCodeElement( parentCodeElement,
                     parentCodeElementName, semantic, null, parentCodeLocator, true );
                    // A parent created without aspects has no declaration, so it takes the parent
                    // of the child's declaration.
                    if ( parentEnhancedCodeElement.Declaration == null )
                        parentEnhancedCodeElement.Declaration = codeElement.Declaration.Parent;
                    parentEnhancedCodeElement.Children.Add( codeElement );
                }

                return true;
            }

            /// <summary>
            /// The dictionary's live value collection, holding every cached entry. Hidden children
            /// therefore appear here as well as under their parent's Children.
            /// </summary>
            public ICollection<EnhancedCodeElement> EnhancedCodeElements
            {
                get
                {
                    return this.enhancedCodeElements.Values;
                }
            }

            #endregion
        }
    }
}

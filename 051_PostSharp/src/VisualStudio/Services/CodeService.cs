/*
 * Picks a language adapter by language GUID and builds aspect-enhanced code elements for one file.
 * Only the C# adapter is registered at construction. A declaration is mapped to its project, and
 * the project's code-model language selects the adapter. For a file, the adapter walks each
 * top-level code element and reports to a private visitor. The visitor keys elements by name and
 * optional semantic, keeps those matched by the solution's aspect references, and nests hidden
 * elements under their parents. Navigation is passed to the adapter and yields false when none
 * exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.CSharp;

namespace PostSharp.VisualStudio.Services
{
    class CodeService : ICodeService
    {
        readonly IModelService modelService;
        /// <summary>
        /// Keyed by the GUID parsed from each adapter's LanguageGuid string; a language that has no
        /// entry here gets no adapter.
        /// </summary>
        readonly Dictionary<Guid, BaseLanguageAdapter> languageAdapters = new Dictionary<Guid, BaseLanguageAdapter>();

        public CodeService( IServiceProvider site )
        {
            ServiceProviderHelper.GetService<IModelService>( site, out modelService );
            BaseLanguageAdapter csharpAdapter = new CSharpLanguageAdapter( site );
            // Dictionary.Add would throw if a second adapter with the same GUID were registered.
            this.languageAdapters.Add( new Guid( csharpAdapter.LanguageGuid ), csharpAdapter );
        }


        #region ICodeService Members

        public ILanguageAdapter GetLanguageAdapter( Guid languageGuid )
        {
            BaseLanguageAdapter adapter;
            // TryGetValue leaves adapter null for an unknown GUID, so callers get null rather than
            // an exception.
            languageAdapters.TryGetValue( languageGuid, out adapter );
            return adapter;
        }

        public ILanguageAdapter GetLanguageAdapter( DeclarationInfo declaration )
        {
            Project project = modelService.FindProject( declaration );
            if ( project == null )
                return null;

            // A project whose code-model language is not registered yields null here too.
            return GetLanguageAdapter( new Guid( project.CodeModel.Language ) );
        }


        public ICollection<EnhancedCodeElement> GetEnhancedCodeElements( FileCodeModel fileCodeModel )
        {
            SolutionInfo solution = this.modelService.Solution;
            ILanguageAdapter adapter = this.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );
            if ( adapter != null )
            {
                // A fresh visitor per call, so its element cache covers only this file.
                CodeElementVisitor codeElementVisitor = new CodeElementVisitor( solution );

                // Only the file's top-level CodeElements are iterated here; any deeper walk is up
                // to the adapter's VisitCodeElement.
                foreach ( CodeElement element in fileCodeModel.CodeElements )
                {
                    adapter.VisitCodeElement( element, codeElementVisitor );
                }

                return codeElementVisitor.EnhancedCodeElements;
            }
            else
            {
                // An unsupported language gives an empty collection rather than null.
                return new EnhancedCodeElement[] { };
            }
        }

        public bool NavigateTo( DeclarationInfo declaration )
        {
            ILanguageAdapter adapter = this.GetLanguageAdapter( declaration );
            // With no adapter for the declaration's project, navigation reports failure instead of
            // throwing.
            if ( adapter == null ) return false;

            return adapter.NavigateTo( declaration );
        }

        #endregion

        class CodeElementVisitor : ICodeElementVisitor
        {
            readonly SolutionInfo solution;
            readonly Dictionary<string, EnhancedCodeElement> enhancedCodeElements = new Dictionary<string, EnhancedCodeElement>();

            public CodeElementVisitor( SolutionInfo solution )
            {
                this.solution = solution;
            }

            /// <summary>
            /// Returns null only when no reference matches and createIfNoAspect is false, so the
            /// cache holds only elements that have aspects and the parents that hidden elements
            /// need.
            /// </summary>
            EnhancedCodeElement GetEnhancedCodeElement( CodeElement codeElement, string codeElementName, string semantic, string displayName, ICodeLocator codeLocator, bool createIfNoAspect )
            {

                // Compose a composite key using the semantic
                string key = codeElementName;
                // Name "N.C.M" with semantic "get" gives key "N.C.M:get"; a null semantic keeps
                // the bare name.
                if ( semantic != null )
                    key += ":" + semantic;

                // Check if we already have a code element
                EnhancedCodeElement enhancedCodeElement;
                // A cached element is returned as is, so the first visit fixes its display name
                // and location.
                if ( enhancedCodeElements.TryGetValue( key, out enhancedCodeElement ) )
                {
                    return enhancedCodeElement;
                }


                // Retrieve aspect references corresponding to this code element.
                IList<IAspectReference> aspectReferences = solution.FindAspectReferences( codeElementName );

                IList<IAspectReference> effectiveAspectReferences;

                if ( aspectReferences != null && aspectReferences.Count > 0 )
                {
                    // Filter using semantics
                    effectiveAspectReferences = new List<IAspectReference>( aspectReferences.Count );
                    foreach ( IAspectReference aspectReference in aspectReferences )
                    {
                        // References with a null semantic match every semantic; the others must
                        // equal it exactly, using ordinal, case-sensitive string comparison.
                        if ( aspectReference.Semantic == semantic || aspectReference.Semantic == null )
                            effectiveAspectReferences.Add( aspectReference );
                    }
                }
                else
                {
                    effectiveAspectReferences = null;
                }

                DeclarationInfo declaration;

                // An empty filtered list counts the same as having no references.
                if ( effectiveAspectReferences == null || effectiveAspectReferences.Count == 0 )
                {
                    if ( createIfNoAspect )
                    {
                        // Such a parent starts without a declaration; VisitHiddenCodeElement
                        // supplies one afterwards.
                        declaration = null;
                    }
                    else
                    {
                        return null;
                    }

                }
                else
                {
                    // When several references match, the first one's target becomes the element's
                    // declaration.
                    declaration = effectiveAspectReferences[0].TargetDeclaration;
                }

                // Callers that pass no locator get a null location; hidden elements are created
                // this way.
                CodeLocation location = codeLocator == null ? null : codeLocator.GetCodeLocation( codeElement );

                // The reference list may be null when the element was created only as a parent.
                enhancedCodeElement = new EnhancedCodeElement( declaration, location, codeElementName, displayName, effectiveAspectReferences );
                enhancedCodeElements.Add( key, enhancedCodeElement );
                return enhancedCodeElement;
            }

            #region ICodeElementVisitor Members

            bool ICodeElementVisitor.VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator )
            {
                // Visible elements are recorded only when aspect references match; the null result
                // for unmatched elements is discarded.
                this.GetEnhancedCodeElement( codeElement, codeElementName, semantic, null, codeLocator, false );
                return true;
            }

            bool ICodeElementVisitor.VisitHiddenCodeElement( string codeElementName, string parentCodeElementName, CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
            {
                // Built under the hidden element's own name but with the parent's CodeElement and
                // no locator.
                EnhancedCodeElement enhancedCodeElement = this.GetEnhancedCodeElement( parentCodeElement, codeElementName, semantic, codeElementDisplayName, null, false );

                if ( enhancedCodeElement != null )
                {
                    // createIfNoAspect true makes the parent non-null, so the child can be
                    // attached even when the parent has no aspects; the parent is looked up with
                    // the same semantic.
                    EnhancedCodeElement parentEnhancedCodeElement = this.GetEnhancedCodeElement( parentCodeElement, parentCodeElementName, semantic, null, parentCodeLocator, true );

                    if ( parentEnhancedCodeElement.Declaration == null )
                        parentEnhancedCodeElement.Declaration = enhancedCodeElement.Declaration.Parent;

                    // A repeated visit adds the same child again, because only the element lookup
                    // is cached.
                    parentEnhancedCodeElement.Children.Add( enhancedCodeElement );
                }

                return true;
            }

            #endregion

            public ICollection<EnhancedCodeElement> EnhancedCodeElements
            {
                get
                {
                    // Parents and hidden children are both in the dictionary, so children also
                    // appear in this flat result.
                    return this.enhancedCodeElements.Values;
                }
            }
        }
    }
}

/*
 * Finds the code elements of one source file that the solution model links to aspects, and wraps
 * each one in an EnhancedCodeElement. GetEnhancedCodeElements picks a language adapter from the
 * file's language GUID and lets it walk every top-level element, calling back into a private
 * visitor. The visitor keeps one node per element name and semantic, and filters the solution's
 * aspect references down to those that match. Hidden elements, which have no CodeElement of their
 * own, are attached as children of a parent node, and that parent is created even when it has no
 * aspect. Both required services must already be registered with the provider, because the
 * constructor fails otherwise.
 */
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using System;

namespace PostSharp.VisualStudio.Services
{
  class CodeParsingService : ICodeParsingService
  {
    private readonly IModelService modelService;
    private readonly ILanguageAdapterFactory languageAdapterFactory;

    public CodeParsingService( IServiceProvider site)
    {
      // The out-parameter GetService extension uses GetServiceChecked, so construction throws
      // ServiceNotFoundException when either service is missing.
      site.GetService(out this.modelService);
      site.GetService(out this.languageAdapterFactory);
    }

    public ICollection<EnhancedCodeElement> GetEnhancedCodeElements( FileCodeModel fileCodeModel )
    {
      SolutionInfo solution = modelService.Solution;
      // FileCodeModel.Language holds a GUID string, and the Guid constructor throws
      // FormatException if the string is not a valid GUID.
      ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( new Guid( fileCodeModel.Language ) );

      if ( languageAdapter != null )
      {
        // A new visitor is made on each call, so nodes and their cache are never shared between
        // files or between calls.
        CodeElementVisitor visitor = new CodeElementVisitor( solution );
      
        foreach ( CodeElement codeElement in fileCodeModel.CodeElements )
        {
          languageAdapter.VisitCodeElement( codeElement, visitor );
        }

        return visitor.EnhancedCodeElements;
      }

      // When no adapter exists for the language, the result is an empty array, not null.
      return new EnhancedCodeElement[0];
    }



    class CodeElementVisitor : ICodeElementVisitor
    {
      private readonly SolutionInfo solution;

      /// <summary>
      /// Memoizes nodes by element name, or by "name:semantic" when a semantic is given. This lets
      /// a parent node created for one hidden child be found again and reused for its other
      /// children.
      /// </summary>
      private readonly Dictionary<string, EnhancedCodeElement> enhancedCodeElements =
        new Dictionary<string, EnhancedCodeElement>();


      public CodeElementVisitor( SolutionInfo solution )
      {
        this.solution = solution;
      }

      private EnhancedCodeElement GetEnhancedCodeElement( CodeElement codeElement, string codeElementName, string semantic,
        string displayName, ICodeLocator codeLocator, bool createIfNoAspect)
      {
        // Example: element "Ns.Type.Prop" with semantic "get" gives the key "Ns.Type.Prop:get",
        // and with a null semantic the key is just "Ns.Type.Prop".
        string key = codeElementName;

        if ( semantic != null )
          key += ":" + semantic;


        EnhancedCodeElement enhancedCodeElement;
        // Only created nodes are stored, so an element that had no matching aspect returns null
        // here and is looked up again on every later visit.
        if ( enhancedCodeElements.TryGetValue( key, out enhancedCodeElement ) )
          return enhancedCodeElement;

        IList<IAspectReference> aspectReferences = this.solution.FindAspectReferences( codeElementName ); 
        IList<IAspectReference> filteredReferences;

        if ( aspectReferences != null && aspectReferences.Count > 0 )
        {
          filteredReferences = new List<IAspectReference>( aspectReferences.Count );

          foreach ( IAspectReference aspectReference in aspectReferences )
          {
            // A reference with a null Semantic applies to every accessor or semantic of the
            // element, while any other reference applies only to the exact semantic being visited.
            if ( aspectReference.Semantic == semantic || aspectReference.Semantic == null )
              filteredReferences.Add( aspectReference );
            
          }
        }
        else
        {
          filteredReferences = null;
        }

        
        DeclarationInfo declarationInfo;

        // With no matching reference, a node is created only when createIfNoAspect is true
        // (parents of hidden elements). In that case its declaration stays null and its reference
        // list may be null.
        if ( filteredReferences == null ||  filteredReferences.Count == 0 )
        {
          // No aspect: the declaration cannot be known.
          if ( !createIfNoAspect )
            return null;
          else
            declarationInfo = null;
        }
        else
        {
          // The declaration comes from the first matching reference only, and any other references
          // only go into the node's reference list.
          declarationInfo = filteredReferences[0].TargetDeclaration;
        }

        // Hidden children are requested with a null locator, so they have no text range. Only the
        // element that is actually present in the source gets a location.
        TextBufferRange range = codeLocator == null
                                  ? null
                                  : codeLocator.GetCodeLocation( codeElement );

        enhancedCodeElement = new EnhancedCodeElement(declarationInfo,
                                                    range,
                                                    codeElementName,
                                                    displayName,
                                                    filteredReferences);

        this.enhancedCodeElements.Add( key, enhancedCodeElement );
        
        return enhancedCodeElement;
      }


      bool ICodeElementVisitor.VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator )
      {
        GetEnhancedCodeElement( codeElement, codeElementName, semantic, null, codeLocator, false );
        return true;
      }


      bool ICodeElementVisitor.VisitHiddenCodeElement( string codeElementName, string parentCodeElementName,
        CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
      {
        // An hidden code element can have associations but not its parent.

        // Retrieve an enhanced node for the hidden element.
        EnhancedCodeElement child = GetEnhancedCodeElement( parentCodeElement, codeElementName, semantic, codeElementDisplayName, null, false );
        if ( child != null )
        {
          // Retrieve an enhanced node for the parent element.
          EnhancedCodeElement parent = GetEnhancedCodeElement( parentCodeElement, parentCodeElementName, semantic, null, parentCodeLocator, true );

          // Declare the child node into the parent node.
          if ( parent.Declaration == null )
            parent.Declaration = child.Declaration.Parent;

          parent.Children.Add( child );

          // Note that parent does not have any association by definition, which is why we can return 'true' and continue with
          // the usual logic.
        }

        return true;
      }

      public ICollection<EnhancedCodeElement> EnhancedCodeElements
      {
        // Returns the dictionary's live value collection, so it reflects every node added during
        // the walk. This includes parent nodes that have no aspects of their own.
        get { return this.enhancedCodeElements.Values; }
      }

      
    }
  }
}

/*
 * Maps a line and column in a text buffer to the deepest Visual Studio code model element whose
 * span contains that position, optionally limited to a set of element kinds. The buffer's document
 * info is looked up first. If it is not yet available, the caller's handler is attached to its
 * Resolved event and the lookup reports failure. Otherwise the top-level elements of the active
 * file code model are searched in order, depth-first, so a matching child wins over its parent.
 * Functions and properties are searched through their parameters instead of their children.
 */
#region

using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using EnvDTE;
using Microsoft.VisualStudio.Text;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;
using EnvDTE80;

#endregion

namespace PostSharp.VisualStudio.Services
{
  public static class PositionToCodeElementMappingService
  {
    public static CodeElement GetCodeElementAtPosition( ITextBuffer textBuffer, int line, int column, vsCMElement[] acceptableElements = null, EventHandler onDocumentInfoResolvedHandler = null )
    {
      DocumentInfo documentInfo;
      CodeElement codeElement;

      // The out values are reduced to a null return, so this overload cannot tell an unresolved
      // document apart from a position with no match.
      if ( GetCodeElementAtPosition( textBuffer, line, column, acceptableElements, onDocumentInfoResolvedHandler, out codeElement, out documentInfo ) ) return codeElement;
      else return null;
    }

    public static bool GetCodeElementAtPosition( ITextBuffer textBuffer, int line, int column, vsCMElement[] elements, EventHandler onDocumentInfoResolvedHandler, out CodeElement codeElement, out DocumentInfo documentInfo )
    {
      DocumentInfoReference documentInforeference = DocumentInfoReference.Get( textBuffer );
      
      documentInfo = documentInforeference.DocumentInfo;
      codeElement = null;

      if ( documentInfo == null )
      {
        // The handler is attached only on this path, so the caller can rerun the lookup once
        // Resolved fires.
        if ( onDocumentInfoResolvedHandler != null ) documentInforeference.Resolved += onDocumentInfoResolvedHandler;

        return false;
      }

      FileCodeModel codeModel = documentInfo.GetActiveFileCodeModel();

      if ( codeModel == null ) return false;

      codeElement = GetCodeElementAtPosition( codeModel, line, column, elements );

      return codeElement != null;
    }

    public static CodeElement GetCodeElementAtPosition( FileCodeModel fileCodeModel, int line, int column, vsCMElement[] acceptableElements )
    {
      foreach ( CodeElement codeElement in fileCodeModel.CodeElements.GetSafeEnumerable() )
      {
        CodeElement referencedCodeElement = FindCodeElement( codeElement, line, column, acceptableElements );

        if ( referencedCodeElement != null ) return referencedCodeElement;
      }

      return null;
    }

    private static CodeElement FindCodeElement( CodeElement parent, int line, int column, vsCMElement[] acceptableElements )
    {
      try
      {
        // Elements whose span does not contain the position are pruned along with their whole
        // subtree. A TransientCodeModelException while reading the span is treated as no match for
        // this element.
        if ( parent.GetStartPointSafe().GreaterThan( line, column ) || parent.GetEndPointSafe().SmallerThan( line, column ) ) return null;
      }
      catch ( TransientCodeModelException )
      {
        return null;
      }

      foreach ( CodeElement child in GetChildren( parent ) )
      {
        CodeElement codeElement = FindCodeElement( child, line, column, acceptableElements );

        if ( codeElement != null ) return codeElement;
      }

      // This runs only after every child has failed, so the innermost acceptable element wins.
      // With a null filter, a position on a method parameter returns the parameter rather than the
      // method or its class. If this kind is filtered out, null goes back up so an enclosing
      // acceptable element can still match.
      if ( acceptableElements == null || Array.IndexOf( acceptableElements, parent.Kind) >= 0 ) return parent;

      return null;
    }

    private static IEnumerable<CodeElement> GetChildren( CodeElement parent )
    {
      CodeElements childCodeElements;

      switch ( parent.Kind )
      {
        case vsCMElement.vsCMElementFunction:
          // For functions and properties, only the parameters are searched.
          childCodeElements = ( (CodeFunction2) parent ).Parameters;
          break;
        case vsCMElement.vsCMElementProperty:
          childCodeElements = ( (CodeProperty2) parent ).Parameters;
          break;
        default:
          childCodeElements = parent.Children;
          break;
      }              

      return childCodeElements.GetSafeEnumerable();
    }
  }
}

/*
 * Maps a line and column in a text buffer to the innermost code-model element that contains it.
 * The buffer-based overloads first read the document info; if it is not available yet, they can
 * attach a handler to the reference's Resolved event and return false so the caller can retry
 * later. Otherwise they take the active file code model and walk its top-level elements
 * depth-first, trying children before their parent. An optional array of element kinds limits
 * which elements may be returned, and null accepts any kind.
 */
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Text;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services
{
    public static class PositionToCodeElementMappingService
    {
        /// <summary>
        /// Same lookup as the overload below, but it drops the document info and turns a false
        /// result into null.
        /// </summary>
        public static CodeElement GetCodeElementAtPosition(ITextBuffer textBuffer, int line, int column, vsCMElement[] acceptableElements = null, System.EventHandler onDocumentInfoResolvedHandler = null )
        {
            if ( GetCodeElementAtPosition( textBuffer, line, column, acceptableElements, onDocumentInfoResolvedHandler, out var codeElement, out var documentInfo ) )
            {
                return codeElement;
            }
            else
            {
                return null;
            }
        }
        
        public static bool GetCodeElementAtPosition(ITextBuffer textBuffer, int line, int column, vsCMElement[] elements, System.EventHandler onDocumentInfoResolvedHandler, out CodeElement codeElement, out DocumentInfo documentInfo )
        {
            var documentInfoReference = DocumentInfoReference.Get( textBuffer );

            documentInfo = documentInfoReference.DocumentInfo;
            codeElement = null;

            if ( documentInfo == null )
            {
                if ( onDocumentInfoResolvedHandler != null )
                {
                    // The handler is attached to the reference without any element lookup, so the
                    // caller learns when a later call can succeed.
                    documentInfoReference.Resolved += onDocumentInfoResolvedHandler;
                }

                return false;
            }

            var fileCodeModel = documentInfo.GetActiveFileCodeModel();

            if ( fileCodeModel == null )
            {
                return false;
            }

            // False is returned both when no code model exists and when no element at or under the
            // position has an accepted kind.
            codeElement = GetCodeElementAtPosition( fileCodeModel, line, column, elements );
            return codeElement != null;
        }

        public static CodeElement GetCodeElementAtPosition(FileCodeModel fileCodeModel, int line, int column, vsCMElement[] acceptableElements)
        {
            foreach (var codeElement in fileCodeModel.CodeElements.GetSafeEnumerable())
            {
                // Top-level elements are tried in order, and the first one that yields a match
                // decides the result.
                var result = FindCodeElement( codeElement, line, column, acceptableElements );
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        private static CodeElement FindCodeElement(CodeElement parent, int line, int column, vsCMElement[] acceptableElements)
        {
            // Reading an element's bounds can throw TransientCodeModelException, and that element
            // is then treated as not containing the position.
            try
            {
                // If we are before the start of the element or after the end, return null.
                if ( parent.GetStartPointSafe().GreaterThan( line, column ) ||
                    parent.GetEndPointSafe().SmallerThan( line, column ) )
                {
                    return null;
                }
            }
            catch (TransientCodeModelException)
            {
                return null;
            }

            // Children are searched first, so the deepest match wins. For example, a position
            // inside a method of a class returns the method when function kinds are accepted, or
            // else the class when class kinds are.
            foreach ( var childElement in GetChildren( parent ) )
            {
                var result = FindCodeElement(childElement, line, column, acceptableElements );
                if (result != null)
                {
                    return result;
                }
            }

            // The line is within the parent, but not in its children.
            if ( acceptableElements == null || System.Array.IndexOf( acceptableElements, parent.Kind ) >= 0 )
            {
                return parent;
            }
            else
            {
                return null;
            }
        }

        private static IEnumerable<CodeElement> GetChildren( CodeElement parent )
        {
            CodeElements children;

            switch ( parent.Kind )
            {
                // Functions, properties have parameters that are also children, but the Children method does
                // not return them.
                case vsCMElement.vsCMElementFunction:
                    // For functions and properties, parameters replace Children rather than adding
                    // to them, so only parameters are searched beneath these elements.
                    children = ((CodeFunction2) parent).Parameters;
                    break;
                case vsCMElement.vsCMElementProperty:
                    children = ((CodeProperty2) parent).Parameters;
                    break;
                default:
                    children = parent.Children;
                    break;
            }

            return children.GetSafeEnumerable();
        }
    }
}

/*
 * Finds the accessor keyword of a code element in a text buffer, using the inherited header lookup
 * and the parser's last-keyword search.
 */
using EnvDTE;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using System.Diagnostics.CodeAnalysis;
using vsCMElement = EnvDTE.vsCMElement;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class AccessorCodeLocator : PropertyCodeLocator
    {
        public AccessorCodeLocator( BaseCodeParser parser ) : base( parser )
        {
        }

        /// <summary>
        /// Returns null both when there is no header and when no keyword is found, and only the
        /// second case traces a warning.
        /// </summary>
        public override TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
           
            TextPoint insertPoint;
            // The out insertPoint gives the line and character offset that the parser search
            // starts from.
            string header = this.GetHeader( codeElement, out insertPoint );
            TextToken eventKeyword;

            if ( header == null )
            {
                return null;
            }

            else if ( ( eventKeyword =  this.parser.GetLastKeyword( header, insertPoint.Line, insertPoint.LineCharOffset ) ) != null )
            {
                // Only the keyword token goes into the range, not the header.
                return new TextBufferRange( eventKeyword );
            }
            else
            {
                Settings.TraceUtility.TraceWarning( "Warning: cannot find the accessor keyword on {0}.", codeElement.Name );
                return null;
            }

            
        }
    }
}

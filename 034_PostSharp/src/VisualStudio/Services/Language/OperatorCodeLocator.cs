/*
 * Finds the text range of an operator's keyword by reusing the inherited method header lookup,
 * then asking the parser for the operator token there; null means either step found nothing.
 */
using EnvDTE;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language;

internal class OperatorCodeLocator : MethodCodeLocator
{
    public OperatorCodeLocator( BaseCodeParser parser ) : base( parser )
    {
    }

    public override TextBufferRange GetCodeLocation( CodeElement codeElement )
    {
        var tokenLine = this.GetHeader( codeElement, out var tokenPoint );
        if ( tokenLine == null )
        {
            return null;
        }

        // The search starts at the header point's line and character offset within that line.
        var token = this.parser.GetOperatorKeyword( tokenLine, tokenPoint.Line, tokenPoint.LineCharOffset );
        if ( token != null )
        {
            return new TextBufferRange( token );
        }

        return null;
    }
}

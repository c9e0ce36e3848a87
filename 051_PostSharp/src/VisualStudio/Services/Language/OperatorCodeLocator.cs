/*
 * Locates an operator member by its keyword: the header string and start point come from the
 * inherited GetHeader, and the parser searches that header from the start line and column for the
 * operator keyword token.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;


namespace PostSharp.VisualStudio.Services.Language
{
    class OperatorCodeLocator : MethodCodeLocator
    {
        public OperatorCodeLocator( BaseCodeParser parser )
            : base( parser )
        {
        }

        public override TextBufferRange GetCodeLocation( CodeElement codeElement )
        {

            TextPoint startPoint;
            string currentHeader = GetHeader( codeElement, out startPoint );
            if ( currentHeader == null )
            {
                return null;
            }

            TextToken token = this.parser.GetOperatorKeyword( currentHeader, startPoint.Line, startPoint.LineCharOffset );

            // The range covers exactly that token; null comes back when either the header or the
            // token is missing.
            if ( token != null )
            {
                return new TextBufferRange( token );
            }

            return null;
        }
    }
}

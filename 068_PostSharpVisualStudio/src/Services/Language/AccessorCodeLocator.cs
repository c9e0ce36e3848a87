/*
 * Finds a property accessor's keyword: the parser scans the header from its start line and column
 * for the last keyword, and that keyword's range is returned, or null if the header or keyword is
 * missing.
 */
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
	[Immutable]
	internal class AccessorCodeLocator : PropertyCodeLocator
	{
		public override TextBufferRange GetCodeLocation(CodeElement codeElement)
		{
			TextPoint headerStartPoint;
			var header = this.GetHeader( codeElement, out headerStartPoint );
			if ( header == null )
				return null;

			var token = this.parser.GetLastKeyword( header, headerStartPoint.Line, headerStartPoint.LineCharOffset );
			if ( token != null)
				return new TextBufferRange(token);

            // Only a missing keyword is traced; a missing header returns null without a warning.
            TraceUtility.TraceWarning( "Warning: cannot find the accessor keyword on {0}.", codeElement.Name );
			return null;
		}
	}
}

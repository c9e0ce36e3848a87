/*
 * Locates a property's name token: the header spans the whole element, and the parser is asked for
 * the indexer name when the getter has parameters, otherwise for the property name; null is
 * returned when either lookup fails.
 */
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
	[Immutable]
	internal class PropertyCodeLocator : MethodCodeLocator
	{
		protected override void GetHeader( CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint )
		{
			startPoint = codeElement.StartPoint;
			endPoint = codeElement.EndPoint;
		}

		public override TextBufferRange GetCodeLocation( CodeElement codeElement )
		{
			TextPoint headerStartPoint;
			var header = this.GetHeader( codeElement, out headerStartPoint );
			if ( header == null )
				return null;

			// The property is an indexer if the getter has at least one parameter.
			TextToken token;
		    // A null Getter, which includes any element that is not a CodeProperty, takes the
		    // property-name path; for example, this[int i] has one getter parameter and so uses
		    // GetIndexerName.
		    var getter = (codeElement as CodeProperty)?.Getter;
            if ( getter != null && getter.Parameters.GetSafeCount() > 0 )
			{
				token = this.parser.GetIndexerName( header, headerStartPoint.Line, headerStartPoint.LineCharOffset );
			}
			else
			{
				token = this.parser.GetPropertyName( header, headerStartPoint.Line, headerStartPoint.LineCharOffset );
			}

			if ( token != null )
				return new TextBufferRange(token);

			return null;
		}
	}
}

/*
 * Finds the name token of a property or indexer declaration in the editor buffer. The GetHeader
 * override takes the element's full span, from its start point to its end point, as the header.
 * GetCodeLocation reads that header text and chooses between the parser's indexer-name and
 * property-name lookups. It returns the token's range, or null if no header or name is found.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class PropertyCodeLocator : MethodCodeLocator
    {
        public PropertyCodeLocator(BaseCodeParser parser) : base(parser)
        {
        }

        protected override void GetHeader(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            startPoint = codeElement.StartPoint;
            endPoint = codeElement.EndPoint;
        }

        public override TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint startPoint;
            string header = GetHeader(codeElement, out startPoint);
            if (header == null)
            {
                return null;
            }

            TextToken name;
            // A getter that takes parameters marks an indexer. For example, a getter for this[int
            // i] has one parameter, so the indexer lookup is used. A property with no getter
            // always goes to the property-name lookup.
            if (codeElement is CodeProperty
                &&
                ((CodeProperty) codeElement).Getter != null
                && ((CodeProperty) codeElement).Getter.Parameters.GetSafeCount() > 0)
            {
                name = this.parser.GetIndexerName(
                    header,
                    startPoint.Line,
                    startPoint.LineCharOffset);
            }
            else
            {
                name = this.parser.GetPropertyName(
                    header,
                    startPoint.Line,
                    startPoint.LineCharOffset);
            }

            if (name != null)
            {
                return new TextBufferRange(name);
            }
            else
            {
                // Unlike the accessor locator, a missing name here returns null without logging a
                // warning.
                return null;
            }
        }
    }
}

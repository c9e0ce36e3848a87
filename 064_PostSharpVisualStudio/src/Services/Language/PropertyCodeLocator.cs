/*
 * Locates a property's name by giving the language parser the whole property text, from start
 * point to end point, instead of the header used for methods.
 */
using PostSharp.VisualStudio.Model.Code;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.Language
{
    internal class PropertyCodeLocator : MethodCodeLocator
    {
        public PropertyCodeLocator( BaseCodeParser parser )
            : base( parser )
        {

        }

        /// <summary>
        /// The bounds are the element's full extent rather than its header, and no COM failure is
        /// caught here.
        /// </summary>
        protected override void GetHeader( CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint )
        {
            startPoint = codeElement.StartPoint;
            endPoint = codeElement.EndPoint;
        }

        /// <summary>
        /// Unlike MethodCodeLocator, there is no fallback: when no name token is found, the result
        /// is null.
        /// </summary>
        public override TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            TextPoint startPoint;
            string header = this.GetHeader(codeElement, out startPoint);
            if ( header == null )
                return null;

             TextToken propertyNameToken = this.parser.GetPropertyName(
                header,
                startPoint.Line,
                startPoint.LineCharOffset );

            if (propertyNameToken != null)
                return new TextBufferRange(propertyNameToken);
            else
                return null;
        }


    }
}

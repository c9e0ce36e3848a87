/*
 * Locates property and indexer names, using the whole element extent as header text instead of
 * stopping at the body. It returns null rather than a fallback range when the parser finds no
 * name.
 */
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class PropertyCodeLocator : MethodCodeLocator
    {
        public PropertyCodeLocator( BaseCodeParser parser ) : base( parser )
        {
        }

        [SuppressMessage( "Microsoft.CodeAnalysis.CSharp.Analyzers", "ASYNC0003:AvoidMethodsWithVoidReturnType", Justification = "PostSharp Pattern" )]
        protected override void GetHeader( CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint )
        {
            // Replaces the base header/body bounds with the element's full start and end, so the
            // header text includes any accessors.
            startPoint = codeElement.StartPoint;
            endPoint = codeElement.EndPoint;
        }

        public override TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            var header        = this.GetHeader( codeElement, out var startPoint );
            if (header == null)
            {
                return null;
            }

            TextToken name;

            // A getter that takes parameters marks an indexer, which the parser reads by its own
            // rules rather than as a plain property name.
            if (codeElement is CodeProperty property && property.Getter != null && property.Getter.Parameters.GetSafeCount() > 0)
            {
                name = this.parser.GetIndexerName( header, startPoint.Line, startPoint.LineCharOffset );
            }
            else
            {
                name = this.parser.GetPropertyName( header, startPoint.Line, startPoint.LineCharOffset );
            }

            if (name != null)
            {
                return new TextBufferRange( name );
            }

            return null;

        }
    }
}

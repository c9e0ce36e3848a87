/*
 * Strict position comparisons between a DTE TextPoint and a line/column pair. The line decides
 * first and the character offset only breaks ties, so equal positions make both methods return
 * false.
 */
namespace PostSharp.VisualStudio.Utils
{
    internal static class TextPointExtensions
    {
        public static bool GreaterThan( this EnvDTE.TextPoint textPoint, int line, int column )
        {
            var tpl = textPoint.Line;
            var tpo = textPoint.LineCharOffset;
            return tpl > line || (tpl == line && tpo > column);
        }
        public static bool SmallerThan( this EnvDTE.TextPoint textPoint, int line, int column )
        {
            var tpl = textPoint.Line;
            var tpo = textPoint.LineCharOffset;
            return tpl < line || (tpl == line && tpo < column);
        }
    }
}

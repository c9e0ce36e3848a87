/*
 * Compares an EnvDTE TextPoint with a line and column pair, first by Line and, on the same line,
 * by LineCharOffset. Both comparisons are strict, so a point at exactly that position returns
 * false from each.
 */
using EnvDTE;
using PostSharp.VisualStudio.Services.Interactivity.Common;
using PostSharp.VisualStudio.Services.Remote.Common;
using PostSharp.Xaml;

namespace PostSharp.VisualStudio.Utils
{
    static class TextPointExtensions
    {
        public static bool GreaterThan(this TextPoint textPoint, int line, int column)
        {
            var currentLine = textPoint.Line;
            var currentColumn = textPoint.LineCharOffset;
            return currentLine > line || (currentLine == line && currentColumn > column);
        }

        public static bool SmallerThan(this TextPoint textPoint, int line, int column)
        {
            var currentLine = textPoint.Line;
            var currentColumn = textPoint.LineCharOffset;
            return currentLine < line || (currentLine == line && currentColumn < column);
        }
    }
}

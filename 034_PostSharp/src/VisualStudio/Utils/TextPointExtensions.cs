/*
 * Compares a TextPoint's position, by line and then by character offset within the line, with a
 * given line and column using strict inequalities.
 */
using System;
using EnvDTE;

namespace PostSharp.VisualStudio.Utils
{
    static class TextPointExtensions
    {
        public static Boolean GreaterThan(this TextPoint textPoint, Int32 line, Int32 column)
        {
            Int32 currentLine = textPoint.Line;
            Int32 currentColumn = textPoint.LineCharOffset;

            return (currentLine > line) || ((currentLine == line) && (currentColumn > column));
        }

        public static Boolean SmallerThan(this TextPoint textPoint, Int32 line, Int32 column)
        {
            Int32 currentLine = textPoint.Line;
            Int32 currentColumn = textPoint.LineCharOffset;

            return (currentLine < line) || ((currentLine == line) && (currentColumn < column));
        }
    }
}

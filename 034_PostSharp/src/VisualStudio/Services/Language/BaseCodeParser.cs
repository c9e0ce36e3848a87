/*
 * Declares the language-specific parsing contract the code locators rely on. Each method scans a
 * declaration's header text, given the line and column where that text starts, and returns the
 * token it finds.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal abstract class BaseCodeParser
    {
        public abstract TextToken GetLastKeyword( string header, int line, int column );
        public abstract TextToken GetMethodName( string header, int line, int column );
        public abstract TextToken GetPropertyName (string header, int line, int column );
        public abstract TextToken GetOperatorKeyword(string header, int line, int column);
        public abstract TextToken GetIndexerName(string header, int line, int column);
    }
}

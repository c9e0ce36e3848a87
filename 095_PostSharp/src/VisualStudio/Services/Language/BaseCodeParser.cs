/*
 * Declares the parsing contract that code locators use to find a token inside a code element's
 * header text. Each lookup takes the header plus the line and column where it starts, and returns
 * a TextToken.
 */
using EnvDTE;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Interop;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    abstract class BaseCodeParser
    {
        /// <summary>
        /// OperatorCodeLocator treats a null result as "not found" and returns no location.
        /// </summary>
        public abstract TextToken GetLastKeyword( string header, int line, int column );

        public abstract TextToken GetMethodName( string header, int line, int column );

        public abstract TextToken GetPropertyName( string header, int line, int column );

        public abstract TextToken GetOperatorKeyword( string header, int line, int column );

        public abstract TextToken GetIndexerName( string header, int line, int column );


    }

}

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Base class for language-specific code parsers. A code parser identifies language elements (tokens) using C#-like
    /// or VB-like lexical rules.
    /// </summary>
    internal abstract class BaseCodeParser
    {
        /// <summary>
        /// If the specified string header is a method header , returns the <see cref="TextToken"/> representing the
        /// method name, or <b>null</b> otherwise.
        /// </summary>
        /// <param name="header">Code header.</param>
        /// <param name="line">Line number of <paramref name="header"/> in its file.</param>
        /// <param name="column">Column number of <paramref name="header"/> in its file.</param>
        /// <returns>A text token corresponding to the method name, or <b>null</b>.</returns>
        public abstract TextToken GetMethodName( string header, int line, int column );

        /// <summary>
        /// If the specified string header is a property header , returns the <see cref="TextToken"/> representing the
        /// property name, or <b>null</b> otherwise.
        /// </summary>
        /// <param name="header">Code header.</param>
        /// <param name="line">Line number of <paramref name="header"/> in its file.</param>
        /// <param name="column">Column number of <paramref name="header"/> in its file.</param>
        /// <returns>A text token corresponding to the property name, or <b>null</b>.</returns>
        public abstract TextToken GetPropertyName( string header, int line, int column );
        
        public abstract TextToken GetOperatorKeyword( string header, int line, int column );
        public abstract TextToken GetLastKeyword( string header, int line, int column );
    }
}

using System;

namespace PostSharp.Reflection
{
    /// <summary>
    /// A source file named by the debugging symbols of a module.
    /// </summary>
    public interface ISourceDocument
    {
        string FileName { get; }

        /// <summary>
        /// Gets the identifier of the language of the file (as debugging symbols name it).
        /// </summary>
        Guid Language { get; }
    }
}

using System;

namespace PostSharp.VisualStudio.Debugging.Common
{
    /// <summary>
    /// Identifiers of the debugger extension's engine components.
    /// </summary>
    internal static class DebuggerExtensionIds
    {
        /// <summary>
        /// Source of the runtime breakpoints the extension creates (the id 093's <c>DebuggerExtension.SourceId</c> gives).
        /// </summary>
        public static readonly Guid SourceId = new Guid("2d57b3e3-7f5d-4f7b-8f8a-e085a7cd4dac");
    }
}

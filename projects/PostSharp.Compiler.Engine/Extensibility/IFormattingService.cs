using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Formats the engine's messages with the names of the declarations they name, and tells which messages the
    /// code suppresses (the members of <see cref="MessageFormatter"/> that stand under its "IFormattingService" region).
    /// </summary>
    public interface IFormattingService
    {
        /// <summary>
        /// Gets or sets the module whose assembly-level suppressions apply to messages with no declaration.
        /// </summary>
        ModuleDeclaration CurrentModule { get; set; }

        /// <summary>
        /// Determines whether the declaration of a message location, or one of its parents, suppresses a message.
        /// </summary>
        bool IsMessageIgnored( string messageNumber, MessageLocation messageLocation );
    }
}

using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The project's code model as the message formatter asks for it.
    /// </summary>
    public sealed partial class Project
    {
        /// <summary>
        /// Gets the domain into which the loading step reads the project's assembly; <c>null</c> before it.
        /// </summary>
        public Domain Domain { get; internal set; }
    }
}

/*
 * Holds a logging profile's name and description in a synchronized object whose explicit
 * serialization members map it onto the Diagnostics LoggingProfile type and assembly.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Serialization;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    /// <summary>
    /// Under PostSharp's threading model, Synchronized makes calls to this object's members run
    /// under a lock.
    /// </summary>
    [Synchronized]
    public class LoggingProfile : ISerializableProjectElement
    {
        public string Description { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Implemented explicitly, so the mapping names appear only through the interface, not on
        /// the public class.
        /// </summary>
        string ISerializableProjectElement.MappedTypeName => "PostSharp.Patterns.Diagnostics.LoggingProfile";
        string ISerializableProjectElement.MappedAssemblyName => "PostSharp.Patterns.Diagnostics";

        public const string XmlNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics"; 

        public bool IsDeleted { get; set; }
    }
}

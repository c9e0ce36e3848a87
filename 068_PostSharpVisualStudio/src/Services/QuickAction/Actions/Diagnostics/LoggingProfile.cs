/*
 * Holds a logging profile's name, description and deleted flag as a serializable project element
 * that maps onto the type PostSharp.Patterns.Diagnostics.LoggingProfile in the
 * PostSharp.Patterns.Diagnostics assembly. The [Synchronized] attribute from
 * PostSharp.Patterns.Threading applies that threading model to each instance.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    using global::PostSharp.VisualStudio.Services.Serialization;
    using global::PostSharp.Patterns.Threading;

    [Synchronized]
    public class LoggingProfile : ISerializableProjectElement
    {
        /// <summary>
        /// XAML-style clr-namespace mapping that pairs the Diagnostics CLR namespace with its
        /// assembly.
        /// </summary>
        public const string XmlNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics";
        private string description;
        private string name;
        private bool isDeleted;

        public string Description
        {
            get
            {
                return this.description;
            }

            set
            {
                this.description = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Implemented explicitly, so the mapped names are reachable only through an
        /// ISerializableProjectElement reference.
        /// </summary>
        string ISerializableProjectElement.MappedTypeName
        {
            get
            {
                return "PostSharp.Patterns.Diagnostics.LoggingProfile";
            }
        }

        string ISerializableProjectElement.MappedAssemblyName
        {
            get
            {
                return "PostSharp.Patterns.Diagnostics";
            }
        }

        /// <summary>
        /// Stored only here; nothing in this class acts on the flag.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                return this.isDeleted;
            }

            set
            {
                this.isDeleted = value;
            }
        }
    }
}

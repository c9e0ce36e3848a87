/*
 * Loads a configuration document from disk into its serializable class and reports each failure as
 * a numbered message, giving null instead of throwing. Deserialize works in a fixed order: it
 * parses the file with line information and base URI kept, and checks the root element against the
 * XmlRoot name of the class in the configuration namespace. It then runs the XmlSerializer over a
 * reader of the parsed document, hands the root and its child elements back to the configuration,
 * and finally initializes and validates it. The extension methods turn an element's base URI and
 * line information into a message location, and the message source maps each PSH number to its
 * text.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Reads configuration documents (project files, plug-in files) with the serializer of their classes, and keeps
    /// the XML element of each child for its message location.
    /// </summary>
    public static class XmlConfigurationManager
    {
        /// <summary>
        /// Namespace of the elements of configuration documents.
        /// </summary>
        public const string ConfigurationNamespace = "http://schemas.postsharp.org/1.0/configuration";

        /// <summary>
        /// Reads a configuration file; reports the errors and gives <c>null</c> when the file cannot be read, its root is
        /// not the one of <typeparamref name="T"/>, or an element is not valid.
        /// </summary>
        public static T Deserialize<T>( string file ) where T : BaseConfiguration
        {
            CoreTrace.ProjectLoader?.WriteLine( "Loading the configuration file {0}.", file );

            XDocument document;
            try
            {
                // Both flags matter later: GetFileName reads BaseUri and ToMessageLocation reads
                // the line information, so without them every location taken from these elements
                // would lose its file or its line.
                document = XDocument.Load( file, LoadOptions.SetLineInfo | LoadOptions.SetBaseUri );
            }
            catch ( XmlException e )
            {
                // A malformed document is reported as PSH005 at the line and column where the
                // parser stopped.
                ConfigurationMessageSource.Instance.Write( MessageLocation.Explicit( file, e.LineNumber, e.LinePosition ), SeverityType.Error, "PSH005", file, e.Message );
                return null;
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                // I/O and access failures carry no position, so the location holds only the file.
                ConfigurationMessageSource.Instance.Write( MessageLocation.Explicit( file ), SeverityType.Error, "PSH005", file, e.Message );
                return null;
            }

            // T must carry an XmlRoot attribute; its ElementName, taken in the configuration
            // namespace, is the only root name accepted.
            XmlRootAttribute root = (XmlRootAttribute) Attribute.GetCustomAttribute( typeof(T), typeof(XmlRootAttribute) );
            // The namespace is part of the comparison, so a root with the right local name but no
            // namespace, or another one, is rejected with PSH003.
            if ( document.Root == null || document.Root.Name != XName.Get( root.ElementName, ConfigurationNamespace ) )
            {
                ConfigurationMessageSource.Instance.Write( MessageLocation.Explicit( file ), SeverityType.Error, "PSH003", file, root.ElementName, ConfigurationNamespace );
                return null;
            }

            T configuration;
            try
            {
                // The serializer reads the document already parsed and checked above, not the
                // file, so it sees the same content the root check saw.
                using ( XmlReader reader = document.CreateReader() )
                {
                    configuration = (T) new XmlSerializer( typeof(T) ).Deserialize( reader );
                }
            }
            catch ( InvalidOperationException e )
            {
                // XmlSerializer wraps the real cause of a bad element in an
                // InvalidOperationException, so the inner message is reported when there is one.
                ConfigurationMessageSource.Instance.Write( MessageLocation.Explicit( file ), SeverityType.Error, "PSH005", file,
                                                           e.InnerException?.Message ?? e.Message );
                return null;
            }

            // The deserialized object keeps no link to the XML, so the root and the children named
            // Property, Item, SearchPath, Using and TaskType are handed back here, each paired
            // with the list the serializer filled from them, before Initialize and Validate run.
            configuration.SetXml( document.Root );
            configuration.SetChildrenXml( document.Root, configuration.Properties, "Property" );
            configuration.SetChildrenXml( document.Root, configuration.Items, "Item" );
            configuration.SetChildrenXml( document.Root, configuration.SearchPath, "SearchPath" );
            configuration.SetChildrenXml( document.Root, configuration.Using, "Using" );
            configuration.SetChildrenXml( document.Root, configuration.TaskTypes, "TaskType" );
            // Initialize receives the absolute path, so a relative file argument is resolved
            // against the current directory at this point.
            configuration.Initialize( Path.GetFullPath( file ) );

            // A document that reads well but fails Validate also gives null, the same result as
            // the read errors above.
            return configuration.Validate() ? configuration : null;
        }
    }

    internal static class XmlConfigurationExtensions
    {
        /// <summary>
        /// Gets the file that an XML node was read from (its base URI), or <c>null</c>.
        /// </summary>
        public static string GetFileName( this XObject node )
        {
            return string.IsNullOrEmpty( node.BaseUri ) ? null : new Uri( node.BaseUri ).LocalPath;
        }

        /// <summary>
        /// Gets the location of an XML element: its file, line and column.
        /// </summary>
        public static MessageLocation ToMessageLocation( this XElement element )
        {
            IXmlLineInfo lineInfo = element;
            // An element without line information still gets a location, holding only its file.
            return lineInfo.HasLineInfo()
                ? MessageLocation.Explicit( element.GetFileName(), lineInfo.LineNumber, lineInfo.LinePosition )
                : MessageLocation.Explicit( element.GetFileName() );
        }
    }

    /// <summary>
    /// Messages of the project loader (identifiers <c>PSH</c> and a number).
    /// </summary>
    internal static class ConfigurationMessageSource
    {
        public static readonly MessageSource Instance = new MessageSource( "PostSharp.Hosting", new Messages() );

        private sealed class Messages : MessageDispenser
        {
            public Messages() : base( "PSH" )
            {
            }

            /// <summary>
            /// Maps a message number to its format text; the placeholders {0}, {1}, {2} are filled
            /// in order by the arguments given to Write with that PSH code, and a number with no
            /// case gives null.
            /// </summary>
            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 1:
                        return "The assembly {0} cannot be loaded: {1}";

                    case 2:
                        return "No input assembly: give it on the command line or set the property Input.";

                    case 3:
                        return "The file {0} is not a configuration file of this kind: its root must be the element {1} of the namespace {2}.";

                    case 4:
                        return "A property of the configuration file {0} has no name.";

                    case 5:
                        return "Cannot read the configuration file {0}: {1}";

                    case 6:
                        return "The input assembly {0} does not exist.";

                    case 8:
                        return "The task type {0} is not defined by any configuration or plug-in.";

                    case 9:
                        return "The task type {0} of the file {1} has no name, no implementation, or an unknown phase.";

                    case 10:
                        return "The plug-in {0} cannot be found in the plug-in directories and the search path.";

                    case 11:
                        return "The class {0} of the task type {1} cannot be loaded: {2}";

                    case 12:
                        return "The task {0} has no settable property {1}, or its value {2} does not fit.";

                    case 13:
                        return "The expression {0} gives {1}, which is not a value of the type {2}.";

                    case 14:
                        return "The element {0} cannot be read into an object of the type {1}: {2}";

                    default:
                        return null;
                }
            }
        }
    }
}

using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    /// <summary>
    /// Kind of an entry of the search path: a list of directories, or a list of files.
    /// </summary>
    public enum SearchPathKind
    {
        Directory,
        File
    }

    /// <summary>
    /// An entry of the search path of plug-ins and referenced assemblies (<c>&lt;SearchPath Path="…"/&gt;</c>); the path
    /// is an expression that may give several paths separated by <c>;</c>.
    /// </summary>
    [Serializable]
    [XmlType( AnonymousType = true )]
    public sealed class SearchPathConfiguration : ConfigurationElement
    {
        public SearchPathConfiguration()
        {
        }

        public SearchPathConfiguration( string path )
        {
            this.Path = path;
        }

        [XmlAttribute( "Path" )]
        public string Path { get; set; }

        [XmlAttribute( "Kind" )]
        public SearchPathKind PathKind { get; set; }

        [XmlAttribute]
        public string ReferenceDirectory { get; set; }
    }
}

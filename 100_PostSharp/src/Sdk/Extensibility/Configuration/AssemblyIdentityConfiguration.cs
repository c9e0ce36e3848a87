/*
 * Holds the identity attributes of a dependentAssembly entry as unparsed strings;
 * DependentAssemblyConfiguration.ToAssemblyBindingPolicy parses the token and architecture and
 * validates them.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class AssemblyIdentityConfiguration
    {
        [XmlAttribute( "name" )]
        public string Name { get; set; }

        [XmlAttribute( "publicKeyToken" )]
        public string PublicKeyToken { get; set; }

        [XmlAttribute( "culture" )]
        public string Culture { get; set; }

        [XmlAttribute( "processorArchitecture" )]
        public string ProcessorArchitecture { get; set; }
    }
}

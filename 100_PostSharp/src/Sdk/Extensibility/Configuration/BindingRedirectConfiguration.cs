/*
 * Holds the bindingRedirect attributes as unparsed strings. OldVersion may be one version or a
 * low-high range joined by a hyphen, which DependentAssemblyConfiguration splits and parses.
 */
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class BindingRedirectConfiguration
    {
        [XmlAttribute( "oldVersion" )]
        public string OldVersion { get; set; }

        [XmlAttribute( "newVersion" )]
        public string NewVersion { get; set; }

        [XmlAttribute( "newPublicKeyToken" )]
        public string NewPublicKeyToken { get; set; }

        [XmlAttribute( "newName" )]
        public string NewName { get; set; }
    }
}

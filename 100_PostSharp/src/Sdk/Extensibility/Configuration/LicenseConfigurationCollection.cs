/*
 * List of license entries built on MarshalByRefList, with no members of its own.
 */
using System;
using PostSharp.Sdk.Collections;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = true )]
    [Serializable]
    public sealed class LicenseConfigurationCollection : MarshalByRefList<LicenseConfiguration>
    {
    }
}

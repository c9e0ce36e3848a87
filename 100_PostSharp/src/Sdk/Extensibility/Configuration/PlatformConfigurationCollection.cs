/*
 * Serializable list of platform configurations, mapped to an anonymous XML type.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public sealed class PlatformConfigurationCollection : MarshalByRefList<PlatformConfiguration>
    {
    }

}

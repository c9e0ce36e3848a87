/*
 * Serializable list of property configurations, mapped to a named XML type.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType(AnonymousType = false)]
    public sealed class PropertyConfigurationCollection : MarshalByRefList<PropertyConfiguration>
    {
    }
}

/*
 * Serializable list of name/value pairs, mapped to the named XML type nameValuePairCollection in
 * the configuration namespace.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType("nameValuePairCollection", Namespace=XmlConfigurationManager.ConfigurationNamespace)]
    public sealed class NameValuePairCollection : MarshalByRefList<NameValuePair>
    {
    }

}

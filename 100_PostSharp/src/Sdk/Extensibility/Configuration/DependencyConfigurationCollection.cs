/*
 * Serializable list of dependency configurations; the anonymous XML type has no schema name of its
 * own.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public sealed class DependencyConfigurationCollection : MarshalByRefList<DependencyConfiguration>
    {
    }

}

/*
 * List of item entries built on MarshalByRefList; unlike the other collections here, its XML type
 * is not anonymous.
 */
using System;
using PostSharp.Sdk.Collections;
using System.Xml.Serialization;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [XmlType( AnonymousType = false )]
    [Serializable]
    public sealed class ItemConfigurationCollection : MarshalByRefList<ItemConfiguration>
    {
    }
}

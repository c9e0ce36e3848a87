/*
 * Dictionary of platform configurations keyed by name; lookups use OrdinalIgnoreCase, so keys that
 * differ only in case refer to the same entry.
 */
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    public sealed class PlatformConfigurationDictionary : MarshalByRefDictionary<string, PlatformConfiguration>
    {
        public PlatformConfigurationDictionary()
            : base( new Dictionary<string, PlatformConfiguration>( StringComparer.OrdinalIgnoreCase ) )
        {

        }
    }

}

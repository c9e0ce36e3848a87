/*
 * Maps task type names to their configurations, comparing keys ordinally and ignoring case, so
 * "Compile" and "compile" name the same entry.
 */
using System;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    [Serializable]
    public sealed class TaskTypeConfigurationDictionary : MarshalByRefDictionary<string, TaskTypeConfiguration>
    {
        public TaskTypeConfigurationDictionary()
            : base( new Dictionary<string, TaskTypeConfiguration>( StringComparer.OrdinalIgnoreCase ) )
        {
        }
    }
}

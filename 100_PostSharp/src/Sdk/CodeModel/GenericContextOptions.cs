/*
 * Options for building a generic context: None is 0 and ResolveGenericParameterDefinitions is 1.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum GenericContextOptions
    {
        None,
        ResolveGenericParameterDefinitions,
    }
}

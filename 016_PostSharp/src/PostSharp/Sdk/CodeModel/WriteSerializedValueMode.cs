/*
 * FieldValue is 0, so it marks the absence of other bits; detect it by equality rather than as a
 * set bit.
 */
using System;
using System.Security.Permissions;

namespace PostSharp.Sdk.CodeModel
{
#pragma warning disable 1591

    [Flags]
    internal enum WriteSerializedValueMode
    {
        FieldValue = 0,
        AttributeParameterValue = 1,
        ArrayElementValue = 2
    }
}

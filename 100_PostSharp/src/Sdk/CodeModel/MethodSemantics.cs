/*
 * Flags for the roles a method plays in a property or event; several roles can be combined in one
 * value.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum MethodSemantics
    {
        None = 0x00,
        Setter = 0x01,
        Getter = 0x02,
        Other = 0x04,
        AddOn = 0x08,
        RemoveOn = 0x10,
        Fire = 0x20
    }
}

using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Kinds of elements to which a <see cref="MulticastAttribute"/> can be applied. Bit 14 is left free: the IDE
    /// tools use it for namespaces.
    /// </summary>
    [Flags]
    public enum MulticastTargets
    {
        Default = 0,
        None = 0,
        Class = 1,
        Struct = 2,
        Enum = 4,
        Delegate = 8,
        Interface = 0x10,
        AnyType = Class | Struct | Enum | Delegate | Interface,
        Field = 0x20,
        Method = 0x40,
        InstanceConstructor = 0x80,
        StaticConstructor = 0x100,
        Property = 0x200,
        Event = 0x400,
        AnyMember = Field | Method | InstanceConstructor | StaticConstructor | Property | Event,
        Assembly = 0x800,
        Parameter = 0x1000,
        ReturnValue = 0x2000,
        NamedProperty = 0x8000,
        All = AnyType | AnyMember | Assembly | Parameter | ReturnValue
    }
}

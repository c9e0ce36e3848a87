/*
 * Flags that filter the elements a multicast attribute reaches, in groups of opposite
 * characteristics, each with an Any value that combines the group's members.
 */
using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Characteristics (visibility, scope, abstraction, virtuality, implementation, literality, generation,
    /// parameter direction) that an element must have to receive a <see cref="MulticastAttribute"/>. In each group,
    /// no bit set means "any".
    /// </summary>
    [Flags]
    public enum MulticastAttributes
    {
        /// <summary>
        /// Default and None are both zero, and the bit 0x1 is not used by any member.
        /// </summary>
        Default = 0,
        None = 0,

        Private = 0x2,
        Protected = 0x4,
        Internal = 0x8,
        InternalAndProtected = 0x10,
        InternalOrProtected = 0x20,
        Public = 0x40,
        AnyVisibility = Private | Protected | Internal | InternalAndProtected | InternalOrProtected | Public,

        Static = 0x80,
        Instance = 0x100,
        AnyScope = Static | Instance,

        Abstract = 0x200,
        NonAbstract = 0x400,
        AnyAbstraction = Abstract | NonAbstract,

        Virtual = 0x800,
        NonVirtual = 0x1000,
        AnyVirtuality = Virtual | NonVirtual,

        Managed = 0x2000,
        NonManaged = 0x4000,
        AnyImplementation = Managed | NonManaged,

        Literal = 0x8000,
        NonLiteral = 0x10000,
        AnyLiterality = Literal | NonLiteral,
        /// <summary>
        /// AnyLiteral is another name with the same value as AnyLiterality.
        /// </summary>
        AnyLiteral = AnyLiterality,

        /// <summary>
        /// The bit 0x20000 between NonLiteral and UserGenerated is left unassigned.
        /// </summary>
        UserGenerated = 0x40000,
        CompilerGenerated = 0x80000,
        AnyGeneration = UserGenerated | CompilerGenerated,

        InParameter = 0x100000,
        OutParameter = 0x200000,
        RefParameter = 0x400000,
        AnyParameter = InParameter | OutParameter | RefParameter,

        /// <summary>
        /// Combining every group sets each bit from 0x2 to 0x400000 except 0x20000, giving
        /// 0x7DFFFE.
        /// </summary>
        All = AnyVisibility | AnyScope | AnyAbstraction | AnyVirtuality | AnyImplementation | AnyLiterality | AnyGeneration |
              AnyParameter
    }
}

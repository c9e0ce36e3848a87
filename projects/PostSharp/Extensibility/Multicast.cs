using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Kinds of elements to which a <see cref="MulticastAttribute"/> can be applied (flags).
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
        Interface = 16,
        AnyType = Class | Struct | Enum | Delegate | Interface,
        Field = 32,
        Method = 64,
        InstanceConstructor = 128,
        StaticConstructor = 256,
        Property = 512,
        Event = 1024,
        AnyMember = Field | Method | InstanceConstructor | StaticConstructor | Property | Event,
        Assembly = 2048,
        Parameter = 4096,
        ReturnValue = 8192,
        NamedProperty = 16384,
        Namespace = 32768,
        All = AnyType | AnyMember | Assembly | Parameter | ReturnValue
    }

    /// <summary>
    /// Attributes (visibility, scope, abstraction, virtuality, implementation, literality, generation, parameter
    /// direction) of the elements to which a <see cref="MulticastAttribute"/> is applied (flags; within each group,
    /// no flag means every value).
    /// </summary>
    [Flags]
    public enum MulticastAttributes
    {
        Default = 0,
        None = 0,
        Private = 1 << 1,
        Protected = 1 << 2,
        Internal = 1 << 3,
        InternalAndProtected = 1 << 4,
        InternalOrProtected = 1 << 5,
        Public = 1 << 6,
        AnyVisibility = Private | Protected | Internal | InternalAndProtected | InternalOrProtected | Public,
        Static = 1 << 7,
        Instance = 1 << 8,
        AnyScope = Static | Instance,
        Abstract = 1 << 9,
        NonAbstract = 1 << 10,
        AnyAbstraction = Abstract | NonAbstract,
        Virtual = 1 << 11,
        NonVirtual = 1 << 12,
        AnyVirtuality = Virtual | NonVirtual,
        Managed = 1 << 13,
        NonManaged = 1 << 14,
        AnyImplementation = Managed | NonManaged,
        Literal = 1 << 15,
        NonLiteral = 1 << 16,
        AnyLiterality = Literal | NonLiteral,
        AnyLiteral = AnyLiterality,
        InParameter = 1 << 17,
        OutParameter = 1 << 18,
        RefParameter = 1 << 19,
        AnyParameter = InParameter | OutParameter | RefParameter,
        CompilerGenerated = 1 << 20,
        UserGenerated = 1 << 21,
        AnyGeneration = CompilerGenerated | UserGenerated,
        All = AnyVisibility | AnyScope | AnyAbstraction | AnyVirtuality | AnyImplementation | AnyLiterality | AnyParameter | AnyGeneration
    }

    /// <summary>
    /// How a <see cref="MulticastAttribute"/> is inherited by derived types and overriding members.
    /// </summary>
    public enum MulticastInheritance
    {
        None,
        Strict,
        Multicast
    }

    /// <summary>
    /// Custom attribute that tells, on a class derived from <see cref="MulticastAttribute"/>, to which elements the
    /// attribute can be multicast and how.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class MulticastAttributeUsageAttribute : Attribute
    {
        public MulticastAttributeUsageAttribute()
            : this( MulticastTargets.All )
        {
        }

        public MulticastAttributeUsageAttribute( MulticastTargets validOn )
        {
            this.ValidOn = validOn;
            this.AllowExternalAssemblies = true;
        }

        public MulticastTargets ValidOn { get; private set; }

        public bool AllowMultiple { get; set; }

        public bool AllowExternalAssemblies { get; set; }

        public bool PersistMetaData { get; set; }

        public MulticastInheritance Inheritance { get; set; }

        public MulticastAttributes TargetMemberAttributes { get; set; }

        public MulticastAttributes TargetTypeAttributes { get; set; }

        public bool HideFromAspectBrowser { get; set; }
    }

    /// <summary>
    /// Custom attribute that the weaver applies (multicasts) to every element that matches its <c>Attribute*</c>
    /// properties, inside the element where it stands.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    [Serializable]
    public abstract class MulticastAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the kinds of elements to which the attribute is applied.
        /// </summary>
        public MulticastTargets AttributeTargetElements { get; set; }

        /// <summary>
        /// Gets or sets the wildcard (<c>*</c>) or regular-expression (<c>regex:</c>) pattern of the names of the types
        /// to which the attribute is applied.
        /// </summary>
        public string AttributeTargetTypes { get; set; }

        /// <summary>
        /// Gets or sets the pattern of the names of the members to which the attribute is applied.
        /// </summary>
        public string AttributeTargetMembers { get; set; }

        public MulticastAttributes AttributeTargetTypeAttributes { get; set; }

        public MulticastAttributes AttributeTargetMemberAttributes { get; set; }

        /// <summary>
        /// Gets or sets whether this attribute removes the attributes of the same type applied with a lower priority.
        /// </summary>
        public bool AttributeExclude { get; set; }

        public int AttributePriority { get; set; }

        /// <summary>
        /// Gets or sets the identifier that the weaver gives to each attribute it applies.
        /// </summary>
        public long AttributeId { get; set; }
    }
}

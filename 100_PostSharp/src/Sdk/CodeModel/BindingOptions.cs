using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Combinable bits, but some members overlap: RequireHalfGenericInstance is 0x200010 and
    /// contains the RequireGenericInstance bit 0x10. Testing (options &amp; RequireGenericInstance)
    /// != 0 therefore also matches the half form, so check the more specific value first.
    /// </summary>
    [Flags]
    public enum BindingOptions
    {
        /// <summary>
        /// Default behavior, without any restriction. May throw BindingException if the
        /// reference doesn't exist and a system member doesn't exist.
        /// </summary>
        Default = 0x0000,

        /// <summary>
        /// Finds a metadata declaration only if it exists in the module.
        /// </summary>
        OnlyExisting = 0x0001,


        /// <summary>
        /// If the metadata declaration doesn't exist, create a weak reference typed
        /// declaration. This flag is useful for internal type, method or field, but
        /// very dangerous for declaration from other assemblies as the references
        /// are resolved lazily and the other assembly may be not is mandatory.
        /// </summary>
        /// <remarks>
        /// <para>
        /// <blockquote class="warning">
        /// Use this flag only for type and method/field that you own, since the assembly
        /// weak references are resolved lazily.
        /// </blockquote>
        /// </para>
        /// </remarks>
        WeakReference = 0x0002,

        /// <summary>
        /// OnlyExisting and WeakReference choose what happens when the declaration is missing.
        /// Isolate them with ExistenceMask before comparing, because other bits are usually set as
        /// well.
        /// </summary>
        ExistenceMask = OnlyExisting | WeakReference,

        /// <summary>
        /// Ensures that a method or type reference is a generic instance.
        /// </summary>
        RequireGenericInstance = 0x0010,

        /// <summary>
        /// Ensures that a method is generic or that a type is generic, but is not a generic instance.
        /// </summary>
        RequireGenericDefinition = 0x0020,

        /// <summary>
        /// Ensures that a method or type reference is indeed generic instance or generic definition.
        /// </summary>
        RequireGenericMask = RequireGenericInstance | RequireGenericDefinition | RequireHalfGenericInstance,

        DisallowIntrinsicSubstitution = 0x0008,

        /// <summary>
        /// Without this bit, Default binding may throw BindingException when nothing matches, as
        /// the Default summary states.
        /// </summary>
        DontThrowException = 0x0040,

        /// <summary>
        /// Ensures that the resolved token corresponds to a definition, not a references.
        /// Only relevant for types.
        /// </summary>
        OnlyDefinition = 0x0080,

        /// <summary>
        /// Ensures that the result is an interface type (<see cref="IType"/>) and not a value type
        /// (<see cref="SpecialTypeSignature"/>).
        /// </summary>
        RequireIType = 0x0100,

        /// <summary>
        /// Ensures that the matching method is equal in regards on including generic arguments.
        /// </summary>
        RequireEquality = 0x0200,

        /// <summary>
        /// Generates a weak assembly reference even for a known assembly reference that
        /// has a different processor architecture.
        /// </summary>
        WeakenReferenceProcessorArchitecture = 0x0400,

        /// <summary>
        /// Ignore the architecture when matching a reference to a declaration.        
        /// </summary>
        IgnoreProcessorArchitecture = 0x0800,

        /// <summary>
        /// Include members inherited from another type being an ancestor of the resolution scope.
        /// </summary>
        IncludeImplicitMembers = 0x1000,

        /// <summary>
        /// Ensures that a matching method signature has the same calling convention.
        /// </summary>
        RespectCallingConvention = 0x2000,

        /// <summary>
        /// Compares two methods ignoring custom modifiers.
        /// </summary>
        [Obsolete( "Custom modifiers should not be ignored." )]
        IgnoreCustomModifiers = 0x4000,

        /// <summary>
        /// The bitwise mask of all options related to equality comparison.
        /// </summary>
        BindingEqualityOptions = RequireEquality | IgnoreProcessorArchitecture,

        /// <summary>
        /// When comparing two method or field <see cref="IMethodSignature"/>, ignore
        /// the return type. Useful for <c>newobj</c>.
        /// </summary>
        IgnoreReturnType = 0x8000,

        /// <summary>
        /// Force the substitution of a system class if it exists allowed on the current project profile.
        /// </summary>
        ForceIntrinsicSubstitution = 0x10000,

        /// <summary>
        /// When requesting reflection objects, apply the generic maps if any.
        /// </summary>
        ApplyGenericMap = 0x20000,

        /// <summary>
        /// Matches names with <see cref="ReflectionNameOptions.DebuggerSpecialNames"/>.
        /// </summary>
        MatchDebuggerSpecialNames = 0x40000,

        IgnoreCache = 0x80000,

        


        /// <summary>
        /// Ensures that a type or method reference is a generic instance or generic
        /// definition having at least one generic parameter.
        /// </summary>
        RequireHalfGenericInstance = 0x200010,

        /// <summary>
        /// Map a System.IntPtr to its equivalent type reference .
        /// </summary>
        MapRuntimeToReferenceTypeName = 0x400000,

        /// <summary>
        /// Written in decimal: this is bit 0x800000, the bit just above
        /// MapRuntimeToReferenceTypeName. Keep new members on unused bits.
        /// </summary>
        DontCheckDefinition = 8388608,

        /// <summary>
        /// 16777216 is 0x1000000, the next free bit. RequireHalfGenericInstance already occupies
        /// 0x200000 together with 0x10.
        /// </summary>
        UseReflectionTypeComparison = 16777216,
    }
}

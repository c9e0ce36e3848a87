using System;

namespace PostSharp.Sdk.CodeModel
{
    // Method calling convention flags for ECMA-335 methods. The first four bits of the flag represent
    // the calling convention; the fifth bit specifies that the method is generic,
    // the sixth whether the method has an implicit this parameter, and the seventh one
    // whether the method has an explicit this parameter in the first position.
    [Flags]
    public enum CallingConvention
    {
        /// <summary>
        /// Standard ECMA-335 calling convention.
        /// </summary>
        Default = 0x0000,

        /// <summary>
        /// Native unmanaged calling convention, where parameters are pushed right-to-left
        /// on the stack and it is up to the caller to clean them up before returning.
        /// </summary>
        UnmanagedCdecl = 0x0001,

        /// <summary>
        /// Native unmanaged standard calling convention, where parameters are pushed right-to-left
        /// on the stack and it is up to the callee to clean them up before returning.
        /// </summary>
        UnmanagedStdCall = 0x0002,

        /// <summary>
        /// Native unmanaged calling convention, where parameters are pushed right-to-left
        /// on the stack with the <c>this</c> pointer pushed last, and it is up to the callee
        /// to clean them up before returning.
        /// </summary>
        UnmanagedThisCall = 0x0003,

        /// <summary>
        /// Native unmanaged fast calling convention, where a few parameters are passed via
        /// CPU registers between the caller and the callee.
        /// </summary>
        UnmanagedFastCall = 0x0004,

        /// <summary>
        /// Specifies a variable-argument-list calling convention.
        /// </summary>
        VarArg = 0x0005,

        /// <summary>
        /// Specifies a field signature.
        /// </summary>
        Field = 0x0006,

        /// <summary>
        /// Specifies the signature of local variables in a method body.
        /// </summary>
        LocalSig = 0x0007,

        /// <summary>
        /// Specifies the signature of a property.
        /// </summary>
        Property = 0x0008,

        /// <summary>
        /// A closed generic method.
        /// </summary>
        GenericInstance = 0x0A,


        NativeVarArg = 0x000b,
        Any = 0x000c,
        /// <summary>
        /// The low four bits hold one enumerated value, not flags, so compare (cc &amp;
        /// CallingConventionMask) == VarArg. A flag test for UnmanagedCdecl (1) is also true for
        /// UnmanagedThisCall (3) and VarArg (5). A flag test for Default (0) is always true.
        /// </summary>
        CallingConventionMask = 0x000f,

        /// <summary>
        /// Generic, HasThis and ExplicitThis sit above the mask and combine freely with the low
        /// value. For example, an instance generic method with the default convention is HasThis |
        /// Generic, which is 0x30.
        /// </summary>
        HasThis = 0x0020,
        ExplicitThis = 0x0040,
        Generic = 0x0010,
    }

}

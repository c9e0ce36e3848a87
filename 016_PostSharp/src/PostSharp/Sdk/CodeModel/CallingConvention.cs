using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// .NET calling conventions.
    /// </summary>
    [Flags]
    public enum CallingConvention
    {
        /// <summary>
        /// Default .NET calling convention.
        /// </summary>
        Default = 0x0000,
        
        /// <summary>
        /// CDECL method calling convention.
        /// </summary>
        UnmanagedCdecl = 0x0001,
        
        /// <summary>
        /// STDCALL method calling convention.
        /// </summary>
        UnmanagedStdCall = 0x0002,
        
        /// <summary>
        /// THISCALL method calling convention.
        /// </summary>
        UnmanagedThisCall = 0x0003,
        
        /// <summary>
        /// FASTCALL method calling convention.
        /// </summary>
        UnmanagedFastCall = 0x0004,
        
        /// <summary>
        /// Variable arguments method calling convention.
        /// </summary>
        VarArg = 0x0005,
        
        /// <summary>
        /// Field calling convention.
        /// </summary>
        Field = 0x0006,
        
        /// <summary>
        /// Local variable signature calling convention.
        /// </summary>
        LocalSig = 0x0007,
        
        /// <summary>
        /// Property calling convention.
        /// </summary>
        Property = 0x0008,

        /// <summary>
        /// Generic instance calling convention.
        /// </summary>
        GenericInstance = 0x000A,

        NativeVarArg = 0x000B,

        Any = 0x000C,

        /// <summary>
        /// The low four bits hold exactly one of the conventions above (0x0 to 0xC); compare them
        /// after masking. For example, (0x25 &amp; 0x0F) == 0x5 is VarArg combined with HasThis.
        /// </summary>
        CallingConventionMask = 0x000F,
        
        /// <summary>
        /// Flag set if the calling convention used for this signature has an implicit <c>this</c> parameter.
        /// </summary>
        HasThis = 0x0020,
        
        /// <summary>
        /// Flag set if the signature has an explicit <c>this</c> parameter encoded as one of its parameters.
        /// </summary>
        ExplicitThis = 0x0040,

        /// <summary>
        /// Generic (0x10) lies outside CallingConventionMask and combines with HasThis and
        /// ExplicitThis, unlike the values below 0x10, which exclude one another.
        /// </summary>
        Generic = 0x0010,
    }
}

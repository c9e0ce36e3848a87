using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls CreateInstance.
    /// </summary>
    [Flags]
    public enum CreateInstanceOptimizations
    {
        None = 0,
        LookupInstance = 1 << 0,
        MethodSuccessExists = 1 << 1,
        DeclarationIdentifierVariable = 1 << 2,
        All = LookupInstance | MethodSuccessExists | DeclarationIdentifierVariable
    }
}

/*
 * Implements IMetaDataImport with every member throwing NotSupportedException, so an instance fits
 * wherever the interface type is required, but any real metadata query fails at once. The class
 * holds no state and reads none of its arguments, so the same exception follows whatever tokens,
 * buffers, sizes or pointers are passed. Code handed this object must either avoid these calls or
 * catch NotSupportedException around them.
 */
using System;

/// <summary>
/// No constructor is declared, so the implicit parameterless one is used; all members are explicit
/// interface implementations and can only be reached through an IMetaDataImport reference.
/// </summary>
class UnimplementedHostBridge : IMetaDataImport
{
    /// <summary>
    /// No Enum method here ever returns, so this object never hands out an enumeration handle;
    /// closing, counting or resetting a handle still throws instead of being ignored.
    /// </summary>
    void IMetaDataImport.CloseEnum(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.CountEnum(uint _0)
    {
        throw new NotSupportedException();
    }
    void IMetaDataImport.ResetEnum(uint _0, uint _1)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// The ref counter is left exactly as passed, because the throw happens before any assignment,
    /// so a caller's enumeration state is neither reset nor advanced.
    /// </summary>
    uint IMetaDataImport.EnumTypeDefs(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumInterfaceImpls(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumTypeRefs(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.FindTypeDefByName(string _0, uint _1)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// The StringBuilder is never written, so its contents are unchanged when the exception
    /// propagates; the out value stays unassigned, which C# accepts since the method can only exit
    /// by throwing.
    /// </summary>
    Guid IMetaDataImport.GetScopeProps(System.Text.StringBuilder _0, uint _1, out uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetModuleFromScope()
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Pointer parameters such as the char* buffer and int* length are never dereferenced, so
    /// whatever memory they point to, including null, is not read or written before the exception.
    /// </summary>
    unsafe uint IMetaDataImport.GetTypeDefProps(uint _0, char* _1, int _2, int* _3, IntPtr _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetInterfaceImplProps(uint _0, out uint _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetTypeRefProps(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// The out object is never produced, so no object or interface reference is created or handed
    /// back to the caller.
    /// </summary>
    uint IMetaDataImport.ResolveTypeRef(uint _0, ref Guid _1, out object _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMembers(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMembersWithName(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.EnumMethods(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMethodsWithName(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.EnumFields(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumFieldsWithName(ref uint _0, uint _1, string _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumParams(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMemberRefs(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMethodImpls(ref uint _0, uint _1, uint[] _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumPermissionSets(ref uint _0, uint _1, uint _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// A lookup by name and byte array fails in the same way whether or not such a member exists,
    /// so the exception does not tell a missing member from an unsupported call.
    /// </summary>
    uint IMetaDataImport.FindMember(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.FindMethod(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.FindField(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.FindMemberRef(uint _0, string _1, byte[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// None of the many out parameters is assigned; since the callee throws first, variables the
    /// caller passed keep whatever values they held before the call.
    /// </summary>
    unsafe uint IMetaDataImport.GetMethodProps(uint _0, out uint _1, char* _2, int _3, out int _4, IntPtr _5, IntPtr _6, IntPtr _7, IntPtr _8)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetMemberRefProps(uint _0, ref uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out byte* _5)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.EnumProperties(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.EnumEvents(ref uint _0, uint _1, uint* _2, uint _3)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// The uint[] array and its size argument are not touched, so the caller's array contents stay
    /// as they were.
    /// </summary>
    uint IMetaDataImport.GetEventProps(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out uint _6, out uint _7, out uint _8, out uint _9, uint[] _a, uint _b)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumMethodSemantics(ref uint _0, uint _1, uint[] _2, uint _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetMethodSemantics(uint _0, uint _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetClassLayout(uint _0, out uint _1, COR_FIELD_OFFSET[] _2, uint _3, out uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetFieldMarshal(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetRVA(uint _0, out uint _1)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetPermissionSetProps(uint _0, out uint _1, out void* _2)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetSigFromToken(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetModuleRefProps(uint _0, System.Text.StringBuilder _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumModuleRefs(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetTypeSpecFromToken(uint _0, out byte* _1)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetNameFromToken(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumUnresolvedMethods(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetUserString(uint _0, System.Text.StringBuilder _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetPinvokeMap(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumSignatures(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumTypeSpecs(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumUserStrings(ref uint _0, uint[] _1, uint _2)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Members returning int or bool throw too, rather than returning a default such as 0 or false,
    /// so a caller cannot mistake the failure for a real answer.
    /// </summary>
    int IMetaDataImport.GetParamForMethodIndex(uint _0, uint _1, out uint _2)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.EnumCustomAttributes(ref uint _0, uint _1, uint _2, uint[] _3, uint _4)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetCustomAttributeProps(uint _0, out uint _1, out uint _2, out void* _3)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.FindTypeRef(uint _0, string _1)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetMemberProps(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out uint _9, out uint _a, out void* _b)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetFieldProps(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out void* _9)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetPropertyProps(uint _0, out uint _1, System.Text.StringBuilder _2, uint _3, out uint _4, out uint _5, out byte* _6, out uint _7, out uint _8, out void* _9, out uint _a, out uint _b, out uint _c, uint[] _d, uint _e)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetParamProps(uint _0, out uint _1, out uint _2, System.Text.StringBuilder _3, uint _4, out uint _5, out uint _6, out uint _7, out void* _8)
    {
        throw new NotSupportedException();
    }
    unsafe uint IMetaDataImport.GetCustomAttributeByName(uint _0, string _1, out void* _2)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// Even this validity check throws instead of answering false, so it cannot be used to find out
    /// whether a token exists.
    /// </summary>
    bool IMetaDataImport.IsValidToken(uint _0)
    {
        throw new NotSupportedException();
    }
    uint IMetaDataImport.GetNestedClassProps(uint _0)
    {
        throw new NotSupportedException();
    }
    /// <summary>
    /// The void* signature pointer and its length are not read, so no signature parsing happens
    /// here.
    /// </summary>
    unsafe uint IMetaDataImport.GetNativeCallConvFromSig(void* _0, uint _1)
    {
        throw new NotSupportedException();
    }
    int IMetaDataImport.IsGlobal(uint _0)
    {
        throw new NotSupportedException();
    }
}

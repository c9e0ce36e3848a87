namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Leading bytes of the signature blobs the module writer emits (ECMA-335 II.23.2): the kind of a field, local
    /// variable or method-instantiation signature, and the sentinel before the variable arguments of a call site.
    /// </summary>
    internal enum SignatureTypeCode : byte
    {
        Field = 0x06,
        LocalSig = 0x07,
        GenericInst = 0x0A,
        Sentinel = 0x41
    }
}

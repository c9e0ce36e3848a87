namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Element codes of a value serialized in metadata (ECMA-335 II.23.3), as 016's method mapping writer names its
    /// boolean local (<see cref="TypeSignatures.IntrinsicTypeSignature.jmw"/>).
    /// </summary>
    public enum SerializationCode : byte
    {
        Boolean = 0x02
    }
}

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Product a licence is for (stored as a byte in the licence body).
    /// </summary>
    public enum LicensedProduct : byte
    {
        PostSharp20 = 1
    }
}

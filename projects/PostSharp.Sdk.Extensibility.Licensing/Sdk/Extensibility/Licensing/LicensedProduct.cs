namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Product a licence is for (stored as a byte in the licence body).
    /// </summary>
    public enum LicensedProduct : byte
    {
        PostSharp20 = 1,

        // The products of the 6.x and 2026 lines that the settings programs name (121: editions and the libraries
        // sold alone). No part gives their byte values; these follow the 2.x value.
        Community,
        Ultimate,
        Il,
        Threading,
        Caching,
        Model,
        Serialization,
        All
    }
}

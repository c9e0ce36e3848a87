namespace PostSharp.Sdk.Binary.NativeStructures
{
    internal enum CorExceptionFlag : short
    {
        Default = 0x0000,
        Filter = 0x0001,  // This is an on filter clause.
        Finally = 0x0002,  // This is a finally/fault clause.
        Fault = 0x0004,  // This is a fault finally clause.
        Duplicated = 0x0008,  // Duplicated by inlining.  Not used yet.
    }
}

namespace PostSharp.Sdk.Binary.NativeStructures
{
    internal enum CorMethodSectionFlags : byte
    {
        Default = 0x0,

        ExceptionHandlingTable = 0x1,
        OptionalILTable = 0x2,
        KindMask = 0x3F,               // Values for the flags bits
        FatFormat = 0x40,                   // Fat format
        MoreSections = 0x80,                  // Another section header follows.
    }
}

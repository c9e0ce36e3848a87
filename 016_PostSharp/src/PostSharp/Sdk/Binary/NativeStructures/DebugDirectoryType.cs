/*
 * PE debug directory type codes, stored as uint to match DebugDirectory.Type. The values are fixed
 * by the format, so they must not be renumbered.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
    // ReSharper disable InconsistentNaming

#pragma warning disable 1591

    internal enum DebugDirectoryType : uint
    {
        Unknown = 0,
        Coff = 1,
        CodeView = 2,
        Fpo = 3,
        Misc = 4,
        Exception = 5,
        Fixup = 6,
        OMapToSrc = 7,
        OMapFromSrc = 8,
        Borland = 9,
        Reserved = 10,
        Clsid = 11,
    }
}

/*
 * Marks a directory as run-time or build-time; the two values differ only in their lowest bit.
 */
namespace PostSharp.Sdk.Binary.ObfuscationAwareness
{
    public enum DirectorySignature
    {
        RunTime = 0x45ef4d00,
        BuildTime = 0x45ef4d01
    }
}

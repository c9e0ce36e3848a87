/*
 * Header struct holding a directory signature and a member count.
 */
namespace PostSharp.Sdk.Binary.ObfuscationAwareness
{
    public struct DirectoryHeader
    {
        public DirectorySignature Signature;
        public int MemberCount;
    }
}

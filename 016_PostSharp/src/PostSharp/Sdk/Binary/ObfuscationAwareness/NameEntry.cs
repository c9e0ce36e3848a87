/*
 * Plain struct pairing the int fields Name and Signature.
 */
namespace PostSharp.Sdk.Binary.ObfuscationAwareness
{
    public struct NameEntry
    {
        public int Name;
        public int Signature;
    }
}

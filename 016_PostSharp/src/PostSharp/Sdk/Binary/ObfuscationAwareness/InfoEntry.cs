/*
 * Plain struct of three int fields and a uint Hint.
 */
namespace PostSharp.Sdk.Binary.ObfuscationAwareness
{
    public struct InfoEntry
    {
        public int DeclaringAssembly;
        public int Namespace;
        public int Type;
        public uint Hint;
    }
}

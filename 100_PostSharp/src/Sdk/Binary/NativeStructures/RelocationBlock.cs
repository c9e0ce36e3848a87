/*
 * The header of a PE base relocation block: the page RVA and the block size.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
    internal struct RelocationBlock
    {
        public uint PageRva;
        public uint BlockSize;
    }
}

/*
 * Header of a base-relocation block: the page RVA and the block size in bytes.
 */
namespace PostSharp.Sdk.Binary.NativeStructures
{
#pragma warning disable 1591

    internal struct RelocationBlock
    {
        public uint PageRva;
        public uint BlockSize;
    }
}

/*
 * Classifies a metadata token by its top byte, the table id: 0x01 is TypeRef and 0x02 is TypeDef.
 */
namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    public static class MetadataTokenHelper
    {
        public static bool IsTypeRef(int token)
        {
            return (token & 0xFF00_0000) == 0x0100_0000;
        }

        public static bool IsTypeDef(int token)
        {
            return (token & 0xFF00_0000) == 0x0200_0000;
        }

    }
}

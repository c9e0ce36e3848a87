using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Reads the <c>readonly.</c>, <c>volatile.</c> and <c>unaligned.</c> prefixes of an instruction.
    /// </summary>
    public static class InstructionPrefixExtensions
    {
        public static bool IsReadOnly( InstructionPrefixes prefixes ) => ( prefixes & InstructionPrefixes.ReadOnly ) != 0;

        public static bool IsVolatile( InstructionPrefixes prefixes ) => ( prefixes & InstructionPrefixes.Volatile ) != 0;

        public static AddressAlignment GetAddressAlignment( InstructionPrefixes prefixes )
        {
            switch ( prefixes & InstructionPrefixes.UnalignedMask )
            {
                case InstructionPrefixes.Unaligned1:
                    return AddressAlignment.One;
                case InstructionPrefixes.Unaligned2:
                    return AddressAlignment.Two;
                case InstructionPrefixes.Unaligned4:
                    return AddressAlignment.Four;
                default:
                    return AddressAlignment.Default;
            }
        }
    }
}

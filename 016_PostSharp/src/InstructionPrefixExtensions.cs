/*
 * Extension methods decode an InstructionPrefixes flag value. IsVolatile and IsReadOnly each test
 * one bit. GetAddressAlignment masks out the alignment bits and maps them to an AddressAlignment.
 */
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Extension methods that read the flags of <see cref="InstructionPrefixes"/>.
/// </summary>
static class InstructionPrefixExtensions
{
    public static bool IsVolatile(this InstructionPrefixes performer)
    {
        return (performer & InstructionPrefixes.Volatile) != 0;
    }


    public static bool IsReadOnly(this InstructionPrefixes performer)
    {
        return (performer & InstructionPrefixes.ReadOnly) != 0;
    }


    public static AddressAlignment GetAddressAlignment(this InstructionPrefixes performer)
    {
        // The prefix value is masked with Unaligned4 before it is compared with each case. Bits
        // outside that mask, such as other prefixes set at the same time, therefore don't affect
        // the result.
        switch (performer & InstructionPrefixes.Unaligned4)
        {
            case InstructionPrefixes.Unaligned1:
                return AddressAlignment.One;

            case InstructionPrefixes.Unaligned2:
                return AddressAlignment.Two;

            case InstructionPrefixes.Unaligned4:
                return AddressAlignment.Four;

            case InstructionPrefixes.None:
                return AddressAlignment.Default;

            default:
                // This is impossible.
                throw new System.ArgumentOutOfRangeException();

        }
    }

}

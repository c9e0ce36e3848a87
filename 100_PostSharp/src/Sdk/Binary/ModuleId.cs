using System;
using System.Linq;

namespace PostSharp.Sdk.Binary;

/// <summary>
/// Computes a Guid MVID from a hash value
/// </summary>
internal readonly unsafe struct ModuleId( Guid guid, uint timestamp )
{

    public Guid Guid { get; } = guid;
    public uint TimeStamp { get; } = timestamp;

    public static ModuleId Compute( byte[] hash )
    {
        Guid guid = default;
        var guidBytes = (byte*) &guid;

        for (int i = 0; i < 16; i++)
        {
            guidBytes[i] = hash[i];
        }

        guidBytes[7] =
            (byte) ( guidBytes[7] & 0x0F | // set the high nibble to 0
                     0x40 ); // to make it a version 4 UUID
        guidBytes[8] =
            (byte) ( guidBytes[8] & 0x3F | // set the two high bits to 0, to 
                     0x80 ); // to make it an RFC 4122 UUID

        uint timestamp = 0x80000000 | // this means "computed from a hash", not a real timestamp
                          ( (uint) hash[19] << 24 | (uint) hash[18] << 16 | (uint) hash[17] << 8 | hash[16] );

        // Store module id.
        return new ModuleId( guid, timestamp );
    }

}

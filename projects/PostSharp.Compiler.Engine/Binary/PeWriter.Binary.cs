using System.Security.Cryptography;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary;

/// <summary>
/// The step of 100's <see cref="PeWriter"/> that its file calls and lacks.
/// </summary>
internal sealed partial class PeWriter
{
    /// <summary>
    /// Once the image is complete (before it is signed): in a deterministic build, the module id and the image
    /// timestamp, written as zeros, become values computed from a hash of the whole content, so that the same input
    /// gives the same bytes.
    /// </summary>
    private unsafe void FinalizeContent()
    {
        if ( !this.Options.Deterministic )
        {
            return;
        }

        byte[] hash;
        using ( var sha = SHA256.Create() )
        {
            foreach ( ManagedBufferSegment segment in this.mainWriter )
            {
                sha.TransformBlock( segment.Buffer.Array, segment.Offset, segment.Length, null, 0 );
            }

            sha.TransformFinalBlock( new byte[0], 0, 0 );
            hash = sha.Hash;
        }

        var moduleId = ModuleId.Compute( hash );

        var mvid = moduleId.Guid.ToByteArray();
        byte* target = (byte*) this.mvidSegment.Address;
        for ( int i = 0; i < mvid.Length; i++ )
        {
            target[i] = mvid[i];
        }

        this.ntHeader->Timestamp = moduleId.TimeStamp;
    }
}

using System;
using System.Reflection;

namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A reference to a record, that is to its RVA, which is in this context the <i>distance from the beginning of the file</i>.
    /// Note that pages should be transparent to this concept.
    /// </summary>
    [CLSCompliant( false ), Obfuscation(Exclude = true)]
    internal readonly struct RecordReference
    {
        /// <summary>
        /// The RVA (Relative Virtual Address) of the target record, that is the distance from the beginning of the file
        /// (expressed in bytes) up to the beginning of the target record.
        /// Note that pages should be transparent to this concept.
        /// </summary>
        public readonly long Rva;

        /// <summary>
        /// Gets a value indicating whether this reference points to null.
        /// </summary>
        public bool IsNull => this.Rva == 0;

        public RecordReference( long address )
        {
            this.Rva = address;
        }

        public override string ToString() => "0x" + this.Rva.ToString( "x" );
    }
}

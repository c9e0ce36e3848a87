namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// Same as <see cref="RecordReference"/> except that it also indicates the type of the referenced record.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal readonly struct RecordReference<T> where T :unmanaged, ILogFileRecord
    {
        private readonly RecordReference value;

        public RecordReference( long address )
        {
            this.value = new RecordReference( address );
        }

        /// <summary>
        /// Gets the address of the current record (i.e. its <i>Relative Virtual Address</i>, in bytes, ignoring
        /// paging structures).
        /// </summary>
        public long Rva => this.value.Rva;

        /// <summary>
        /// Gets a value indicating whether this reference points to <c>null</c>.
        /// </summary>
        public bool IsNull => this.value.Rva == 0;

        public static implicit operator RecordReference( RecordReference<T> r )
        {
            return new RecordReference( r.Rva );
        }

        public static implicit operator RecordReference<T>( RecordReference r )
        {
            return new RecordReference<T>( r.Rva );
        }

        public override string ToString() => "0x" + this.Rva.ToString( "x" );
    }
}

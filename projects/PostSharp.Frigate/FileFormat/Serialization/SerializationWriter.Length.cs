namespace PostSharp.Frigate.FileFormat.Serialization
{
    internal unsafe partial class SerializationWriter
    {
        /// <summary>
        /// Gets the number of bytes written from <see cref="Address"/>: the formatting-string reference and the
        /// values serialized since the last <see cref="Reset"/>.
        /// </summary>
        public int Length => (int) ( this.current - (byte*) this.Address );
    }
}

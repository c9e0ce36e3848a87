/*
 * Holds an unmanaged resource whose payload is an opaque byte array. The naming, code page,
 * language, version and characteristics metadata go to the UnmanagedResource base, and Write emits
 * the bytes unchanged. A null array writes nothing and shows as "null" in the diagnostic string.
 */
using System.Globalization;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class RawUnmanagedResource : UnmanagedResource
    {
        private byte[] data;

        /// <summary>
        /// Supplies UnmanagedResourceName.Null as the item, so the resource is told apart only by
        /// its name and type.
        /// </summary>
        public RawUnmanagedResource(UnmanagedResourceName name, UnmanagedResourceName type, int codePage,
            int language, System.Version version, int characteristics, byte[] data) :
            this(
                UnmanagedResourceName.Null, name, type, codePage, language, version, characteristics, data
            )
        {
        }

        public RawUnmanagedResource(UnmanagedResourceName item, UnmanagedResourceName name,
            UnmanagedResourceName type,
            int codePage,
            int language, System.Version version, int characteristics, byte[] data) : base(name, type, item,
            codePage,
            language, version, characteristics)
        {
            // The array reference is stored as given, so later changes the caller makes to that
            // same array show up in what Write emits.
            this.data = data;
        }

        internal override void Write(SegmentedBufferWriter writer)
        {
            if (data != null)
            {
                writer.WriteBytes(data);
            }
        }

        /// <summary>
        /// Gets or sets the data from the unmanaged resource object.
        /// </summary>
        /// <value>A raw representation of the unmanaged resource.</value>
        public byte[] Data
        {
            get => this.data;
            set => this.data = value;
        }

        public override string ToString()
        {
            // Size is the byte count of the payload, so a 512-byte array prints Size=512.
            return string.Format(CultureInfo.InvariantCulture,
                "RawUnmanagedResource: Type={0}, Name={1}, CodePage={2}, Size={3}", this.Type, this.Name,
                this.CodePage, this.data == null ? "null" : (object)this.data.Length);
        }
    }
}

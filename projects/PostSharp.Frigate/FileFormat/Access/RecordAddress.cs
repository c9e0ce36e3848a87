using PostSharp.Frigate.FileFormat.Structure;
using System;

namespace PostSharp.Frigate.FileFormat.Access
{
    /// <summary>
    /// The location of a record in a mapped <see cref="LogFile"/>: a pointer to its <see cref="RecordHeader"/>
    /// and the <see cref="LogFilePage"/> that holds it (which keeps the mapping alive and resolves the references
    /// that the record holds).
    /// </summary>
    internal readonly unsafe struct RecordAddress : IEquatable<RecordAddress>
    {
        public readonly RecordHeader* Header;

        public readonly LogFilePage Page;

        public RecordAddress( RecordHeader* header, LogFilePage page )
        {
            this.Header = header;
            this.Page = page;
        }

        public bool IsNull => this.Header == null;

        /// <summary>
        /// Gets the RVA of the record, i.e. the offset of its header from the beginning of the file.
        /// </summary>
        public long Rva => this.IsNull ? 0 : this.Page.Rva + ( (byte*) this.Header - this.Page.Address );

        public RecordKind RecordKind => this.IsNull ? RecordKind.None : this.Header->RecordKind;

        /// <summary>
        /// Gets a pointer to the payload of the record (just after its header).
        /// </summary>
        public void* Record => RecordHeader.HeaderToRecord( this.Header );

        /// <summary>
        /// Same as <see cref="Record"/>.
        /// </summary>
        public void* Value => RecordHeader.HeaderToRecord( this.Header );

        public ExtensionCollection Extensions => new ExtensionCollection( this );

        public bool Is<T>() where T : unmanaged, ILogFileRecord
            => !this.IsNull && this.Header->RecordKind == default(T).RecordKind;

        /// <summary>
        /// Gets the current address typed as a record of type <typeparamref name="T"/>, or a null address if the
        /// record is of another kind.
        /// </summary>
        public RecordAddress<T> ToTyped<T>() where T : unmanaged, ILogFileRecord
            => this.Is<T>() ? (RecordAddress<T>) this : RecordAddress<T>.Null;

        public bool Equals( RecordAddress other ) => this.Rva == other.Rva;

        public override bool Equals( object obj ) => obj is RecordAddress other && this.Equals( other );

        public override int GetHashCode() => this.Rva.GetHashCode();

        public static bool operator ==( RecordAddress a, RecordAddress b ) => a.Equals( b );

        public static bool operator !=( RecordAddress a, RecordAddress b ) => !a.Equals( b );

        public override string ToString() => "0x" + this.Rva.ToString( "x" );
    }

    /// <summary>
    /// A <see cref="RecordAddress"/> of a record of type <typeparamref name="T"/>.
    /// </summary>
    internal readonly unsafe struct RecordAddress<T> : IEquatable<RecordAddress<T>>
        where T : unmanaged, ILogFileRecord
    {
        private readonly RecordAddress address;

        private RecordAddress( RecordAddress address )
        {
            this.address = address;
        }

        public static RecordAddress<T> Null => default;

        public bool IsNull => this.address.IsNull;

        public RecordHeader* Header => this.address.Header;

        public LogFilePage Page => this.address.Page;

        public long Rva => this.address.Rva;

        /// <summary>
        /// Gets a pointer to the record.
        /// </summary>
        public T* Value => (T*) this.address.Record;

        /// <summary>
        /// Same as <see cref="Value"/>.
        /// </summary>
        public T* Record => (T*) this.address.Record;

        public ExtensionCollection Extensions => new ExtensionCollection( this.address );

        public bool Equals( RecordAddress<T> other ) => this.address.Equals( other.address );

        public override bool Equals( object obj ) => obj is RecordAddress<T> other && this.Equals( other );

        public override int GetHashCode() => this.address.GetHashCode();

        public static bool operator ==( RecordAddress<T> a, RecordAddress<T> b ) => a.Equals( b );

        public static bool operator !=( RecordAddress<T> a, RecordAddress<T> b ) => !a.Equals( b );

        /// <summary>
        /// Types an untyped address. The kind of the record is not checked (see <see cref="RecordAddress.ToTyped{T}"/>).
        /// </summary>
        public static explicit operator RecordAddress<T>( RecordAddress address ) => new RecordAddress<T>( address );

        public static implicit operator RecordAddress( RecordAddress<T> address ) => address.address;

        public static implicit operator RecordReference<T>( RecordAddress<T> address ) => new RecordReference<T>( address.Rva );

        public static implicit operator RecordReference( RecordAddress<T> address ) => new RecordReference( address.Rva );

        public override string ToString() => this.address.ToString();
    }
}

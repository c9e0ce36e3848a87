using System;
using System.Globalization;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A name in the tree of unmanaged (Win32) resources: a number or a string. <see cref="Null"/> (the default) is the
    /// number 0, as in the empty entry that starts a resource file. Named entries sort before numbered ones, as the
    /// resource directory stores them.
    /// </summary>
    public readonly struct UnmanagedResourceName : IEquatable<UnmanagedResourceName>, IComparable<UnmanagedResourceName>, IComparable
    {
        public static readonly UnmanagedResourceName Null = default;

        private readonly int id;

        public UnmanagedResourceName( int id )
        {
            this.id = id;
            this.Name = null;
        }

        public UnmanagedResourceName( string name )
        {
            this.id = 0;
            this.Name = name;
        }

        public bool IsId => this.Name == null;

        public bool IsName => this.Name != null;

        public int Id => this.id;

        public string Name { get; }

        public bool Equals( UnmanagedResourceName other )
            => this.IsId == other.IsId && this.id == other.id && string.Equals( this.Name, other.Name, StringComparison.OrdinalIgnoreCase );

        public override bool Equals( object obj ) => obj is UnmanagedResourceName other && this.Equals( other );

        public override int GetHashCode() => this.IsId ? this.id : StringComparer.OrdinalIgnoreCase.GetHashCode( this.Name ?? "" );

        public int CompareTo( UnmanagedResourceName other )
        {
            if ( this.IsId != other.IsId )
            {
                return this.IsId ? 1 : -1;
            }

            return this.IsId ? this.id.CompareTo( other.id ) : string.Compare( this.Name, other.Name, StringComparison.OrdinalIgnoreCase );
        }

        int IComparable.CompareTo( object obj ) => this.CompareTo( (UnmanagedResourceName) obj );

        public override string ToString() => this.IsId ? "#" + this.id.ToString( CultureInfo.InvariantCulture ) : this.Name;
    }

    /// <summary>
    /// An unmanaged (Win32) resource of a module: its type, name and language in the resource tree, and its data,
    /// written by the derived class.
    /// </summary>
    public abstract class UnmanagedResource
    {
        protected UnmanagedResource( UnmanagedResourceName name, UnmanagedResourceName type, UnmanagedResourceName item, int codePage,
                                     int language, Version version, int characteristics )
        {
            this.Name = name;
            this.Type = type;
            this.Item = item;
            this.CodePage = codePage;
            this.Language = language;
            this.Version = version ?? new Version();
            this.Characteristics = characteristics;
        }

        public UnmanagedResourceName Name { get; set; }

        public UnmanagedResourceName Type { get; set; }

        public UnmanagedResourceName Item { get; set; }

        public int CodePage { get; set; }

        public int Language { get; set; }

        public Version Version { get; set; }

        public int Characteristics { get; set; }

        /// <summary>
        /// Writes the data of the resource.
        /// </summary>
        internal abstract void Write( SegmentedBufferWriter writer );
    }
}

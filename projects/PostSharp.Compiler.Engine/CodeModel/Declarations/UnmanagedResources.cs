using System;
using System.Collections.Generic;
using System.Reflection.PortableExecutable;
using System.Text;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The name of a native (Win32) resource, or of its type: a 16-bit identifier or a string.
    /// </summary>
    public readonly struct UnmanagedResourceName : IEquatable<UnmanagedResourceName>, IComparable<UnmanagedResourceName>, IComparable
    {
        public UnmanagedResourceName( int id )
        {
            this.Id = id;
            this.Name = null;
        }

        public UnmanagedResourceName( string name )
        {
            this.Id = 0;
            this.Name = name;
        }

        public static UnmanagedResourceName Null => default;

        public int Id { get; }

        public string Name { get; }

        public bool IsName => this.Name != null;

        public bool IsId => this.Name == null;

        public bool Equals( UnmanagedResourceName other ) => this.Id == other.Id && string.Equals( this.Name, other.Name, StringComparison.Ordinal );

        public override bool Equals( object obj ) => obj is UnmanagedResourceName other && this.Equals( other );

        public override int GetHashCode() => this.Name != null ? StringComparer.Ordinal.GetHashCode( this.Name ) : this.Id;

        /// <summary>
        /// Orders names as a resource directory lists its entries: named entries first (by string), then identifiers.
        /// </summary>
        public int CompareTo( UnmanagedResourceName other )
        {
            if ( this.IsName != other.IsName )
                return this.IsName ? -1 : 1;

            return this.IsName ? string.CompareOrdinal( this.Name, other.Name ) : this.Id.CompareTo( other.Id );
        }

        int IComparable.CompareTo( object obj ) => this.CompareTo( (UnmanagedResourceName) obj );

        public override string ToString() => this.Name ?? "#" + this.Id;
    }

    /// <summary>
    /// A native (Win32) resource of a module: its type, name and language, and the data that <see cref="Write"/> emits.
    /// </summary>
    public abstract class UnmanagedResource
    {
        protected UnmanagedResource( UnmanagedResourceName name, UnmanagedResourceName type, UnmanagedResourceName item, int codePage, int language,
                                     Version version, int characteristics )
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

        internal abstract void Write( SegmentedBufferWriter writer );
    }

    public sealed partial class ModuleDeclaration
    {
        private List<UnmanagedResource> unmanagedResources;

        /// <summary>
        /// Gets the native (Win32) resources of the module (read from its resource section when first asked for).
        /// </summary>
        public IList<UnmanagedResource> UnmanagedResources
        {
            get
            {
                if ( this.unmanagedResources == null )
                {
                    this.unmanagedResources = new List<UnmanagedResource>();
                    this.ModuleReader?.ReadUnmanagedResources( this.unmanagedResources );
                }

                return this.unmanagedResources;
            }
        }
    }

    public sealed partial class ModuleReader
    {
        /// <summary>
        /// Reads the resource section of the image: a tree of directories (type, then name, then language) whose leaves
        /// give the position, size and code page of each resource's data.
        /// </summary>
        internal void ReadUnmanagedResources( List<UnmanagedResource> target )
        {
            DirectoryEntry directory = this.peReader.PEHeaders.PEHeader?.ResourceTableDirectory ?? default;
            if ( directory.RelativeVirtualAddress == 0 || directory.Size == 0 )
                return;

            int sectionStart = this.GetFileOffset( directory.RelativeVirtualAddress );

            foreach ( (UnmanagedResourceName type, int typeDirectory) in this.ReadResourceDirectory( sectionStart, sectionStart, out _ ) )
            {
                foreach ( (UnmanagedResourceName name, int nameDirectory) in this.ReadResourceDirectory( sectionStart, typeDirectory, out _ ) )
                {
                    foreach ( (UnmanagedResourceName language, int dataEntry) in this.ReadResourceDirectory( sectionStart, nameDirectory, out Version version ) )
                    {
                        int dataRva = BitConverter.ToInt32( this.image, dataEntry );
                        int size = BitConverter.ToInt32( this.image, dataEntry + 4 );
                        int codePage = BitConverter.ToInt32( this.image, dataEntry + 8 );
                        byte[] data = new byte[size];
                        Array.Copy( this.image, this.GetFileOffset( dataRva ), data, 0, size );

                        target.Add( new RawUnmanagedResource( name, type, codePage, language.Id, version, 0, data ) );
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entries of a resource directory: each one's name and the position (in the file) of what it points to
        /// (a subdirectory or a data entry).
        /// </summary>
        private List<(UnmanagedResourceName Name, int Position)> ReadResourceDirectory( int sectionStart, int position, out Version version )
        {
            version = new Version( BitConverter.ToUInt16( this.image, position + 8 ), BitConverter.ToUInt16( this.image, position + 10 ) );
            int count = BitConverter.ToUInt16( this.image, position + 12 ) + BitConverter.ToUInt16( this.image, position + 14 );
            List<(UnmanagedResourceName, int)> entries = new List<(UnmanagedResourceName, int)>( count );

            for ( int i = 0; i < count; i++ )
            {
                int entry = position + 16 + (8 * i);
                uint nameField = BitConverter.ToUInt32( this.image, entry );
                uint offsetField = BitConverter.ToUInt32( this.image, entry + 4 );

                UnmanagedResourceName name;
                if ( (nameField & 0x80000000) != 0 )
                {
                    int namePosition = sectionStart + (int) (nameField & 0x7FFFFFFF);
                    int length = BitConverter.ToUInt16( this.image, namePosition );
                    name = new UnmanagedResourceName( Encoding.Unicode.GetString( this.image, namePosition + 2, length * 2 ) );
                }
                else
                {
                    name = new UnmanagedResourceName( (int) (nameField & 0xFFFF) );
                }

                entries.Add( (name, sectionStart + (int) (offsetField & 0x7FFFFFFF)) );
            }

            return entries;
        }
    }
}

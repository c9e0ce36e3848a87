using System.Collections.Generic;
using System.IO;
using System.Text;
using PostSharp.Sdk.Binary.ObfuscationAwareness;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// Writes the member-name table read at run time (<see cref="DirectorySignature.RunTime"/>): the header, the name
    /// entries (name and signature of each member, by index), then the strings (UTF-8 length on 16 bits and bytes, each
    /// once; offsets from the start of the resource, 0 for no string).
    /// </summary>
    internal sealed class DirectoryWriter
    {
        private readonly string[] names;
        private readonly string[] signatures;

        public DirectoryWriter( int count )
        {
            this.names = new string[count];
            this.signatures = new string[count];
        }

        public void SetEntry( int index, string name, string signature )
        {
            this.names[index] = name;
            this.signatures[index] = signature;
        }

        public Stream Flush()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter( stream );
            Dictionary<string, int> offsets = new Dictionary<string, int>();
            MemoryStream strings = new MemoryStream();
            int stringsOffset = 8 + 8 * this.names.Length;

            int AddString( string value )
            {
                if ( value == null )
                    return 0;

                if ( !offsets.TryGetValue( value, out int offset ) )
                {
                    offset = stringsOffset + (int) strings.Length;
                    offsets.Add( value, offset );
                    byte[] bytes = Encoding.UTF8.GetBytes( value );
                    strings.Write( System.BitConverter.GetBytes( (short) bytes.Length ), 0, 2 );
                    strings.Write( bytes, 0, bytes.Length );
                }

                return offset;
            }

            writer.Write( (int) DirectorySignature.RunTime );
            writer.Write( this.names.Length );
            for ( int i = 0; i < this.names.Length; i++ )
            {
                writer.Write( AddString( this.names[i] ) );
                writer.Write( AddString( this.signatures[i] ) );
            }

            writer.Write( strings.ToArray() );
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
    }
}

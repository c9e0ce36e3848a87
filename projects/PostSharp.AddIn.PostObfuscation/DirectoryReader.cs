/*
 * Parses a member-name table resource into DirectoryEntry objects. GetEntries loads the bytes
 * through GetContent and checks the header. It then walks the name entries and info entries in
 * step, pairing the i-th of each into one entry, and resolves string offsets through ReadString.
 * When the header is bad, or the tables run past the content, it reports PSDF01 on the module's
 * file and returns null instead of a list.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary.ObfuscationAwareness;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// Reads the member-name table that the build writes (<see cref="DirectorySignature.BuildTime"/>): the header, the
    /// name entries, the info entries, then the strings they point to (offsets from the start of the resource; a string is
    /// its UTF-8 length on 16 bits and its bytes; 0 is no string).
    /// </summary>
    internal static class DirectoryReader
    {
        public static List<DirectoryEntry> GetEntries( ManifestResourceDeclaration resource )
        {
            // A resource with neither a stream provider nor bytes yields an empty array, which
            // fails the size check below.
            byte[] content = GetContent( resource );

            if ( content.Length < Marshal.SizeOf<DirectoryHeader>() ||
                 (DirectorySignature) ReadInt32( content, 0 ) != DirectorySignature.BuildTime )
            {
                MyMessageSource.Source.Write( MessageLocation.Explicit( resource.Module.FileName ), SeverityType.Error, "PSDF01", resource.Name );
                return null;
            }

            // Name entries follow the header, and info entries follow all name entries; with a
            // count of 3, entry 1's info entry starts one InfoEntry size past infoEntries.
            int count = ReadInt32( content, 4 );
            int nameEntries = Marshal.SizeOf<DirectoryHeader>();
            int infoEntries = nameEntries + count * Marshal.SizeOf<NameEntry>();
            // The long multiplication keeps the end of the info table from wrapping, and a
            // negative count is rejected before the list is sized with it.
            if ( count < 0 || infoEntries + (long) count * Marshal.SizeOf<InfoEntry>() > content.Length )
            {
                MyMessageSource.Source.Write( MessageLocation.Explicit( resource.Module.FileName ), SeverityType.Error, "PSDF01", resource.Name );
                return null;
            }

            List<DirectoryEntry> entries = new List<DirectoryEntry>( count );
            for ( int i = 0; i < count; i++ )
            {
                int name = nameEntries + i * Marshal.SizeOf<NameEntry>();
                int info = infoEntries + i * Marshal.SizeOf<InfoEntry>();

                // An info entry holds the assembly offset at 0, the namespace at 4, the type at 8
                // and the hint at 12; a name entry holds the name offset at 0 and the signature at
                // 4.
                string ns = ReadString( content, ReadInt32( content, info + 4 ) );
                string type = ReadString( content, ReadInt32( content, info + 8 ) );

                // A null namespace leaves the type name alone; namespace "A.B" and type "C+D" give
                // "A.B.C+D".
                entries.Add( new DirectoryEntry
                             {
                                 Name = ReadString( content, ReadInt32( content, name ) ),
                                 Signature = ReadString( content, ReadInt32( content, name + 4 ) ),
                                 DeclaringAssembly = ReadString( content, ReadInt32( content, info ) ),
                                 DeclaringType = ns == null ? type : ns + "." + type,
                                 Hint = (uint) ReadInt32( content, info + 12 )
                             } );
            }

            return entries;
        }

        private static byte[] GetContent( ManifestResourceDeclaration resource )
        {
            if ( resource.ContentStreamProvider == null )
                return resource.ContentBytes ?? new byte[0];

            using ( Stream stream = resource.ContentStreamProvider() )
            using ( MemoryStream memory = new MemoryStream() )
            {
                stream.CopyTo( memory );
                return memory.ToArray();
            }
        }

        private static int ReadInt32( byte[] content, int offset ) => System.BitConverter.ToInt32( content, offset );

        private static string ReadString( byte[] content, int offset )
        {
            if ( offset == 0 )
                return null;

            // The 16-bit length counts UTF-8 bytes, which start just after it.
            int length = System.BitConverter.ToInt16( content, offset );
            return Encoding.UTF8.GetString( content, offset + 2, length );
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using PostSharp.Sdk.Buffers;
#pragma warning disable 282

namespace PostSharp.Sdk.Binary
{
    internal static class UnmanagedResourceFileWriter
    {
        public static void WriteResources(IEnumerable<CodeModel.UnmanagedResource> resources, Stream stream)
        {
            using ( BinaryWriter writer = new BinaryWriter( stream, Encoding.Unicode ) )
            {
                CodeModel.RawUnmanagedResource resource = new CodeModel.RawUnmanagedResource(
                    default(CodeModel.UnmanagedResourceName), default(CodeModel.UnmanagedResourceName), 0, 0, new Version(), 0, null );

                // We write a dummy resource for the header to have zero-sized data.
                // The header is obligatory in .res files produced by the Microsoft linker.
                // It is optional for .res files read by the Microsoft linker.
                // To get best compatibility, let's write it.
                WriteResource( resource, writer );

                // Write the resources.
                foreach ( CodeModel.UnmanagedResource r in resources )
                {
                    int pos = (int) stream.Position;
                    if ( pos % 4 != 0 )
                    {
                        for (int i = 0; i < 4 - pos % 4; i++)
                        {
                            writer.Write((byte)0);
                        }
                    }
                    WriteResource( r, writer );
                }
            }
        }

        /// <summary>
        /// Writes a resource to the underlying stream.
        /// </summary>
        /// <param name="resource">Resource to be written.</param>
        /// <param name="writer"><see cref="BinaryWriter"/> into which the resource is written.</param>
        private static void WriteResource(CodeModel.UnmanagedResource resource, BinaryWriter writer)
        {
            long headerPos = writer.BaseStream.Position;

            // Write the header on 32 bytes.
            // We have to write a placeholder for the size and then frill it when we know all the data.
            
            // ResourceSize will contain the total size of a particular Win32 resource.
            // HeaderSize will contain the size of the header.

            writer.Write( 0 ); // ResourceSize
            writer.Write( 0 ); // HeaderSize

            Write( resource.Type, writer );
            Write( resource.Name, writer );
            writer.Write( 0 ); // Data Version
            writer.Write( (ushort) 0 ); // Memory Flags
            writer.Write( (ushort) resource.Language );
            writer.Write( (ushort) resource.Version.Major );
            writer.Write( (ushort) resource.Version.Minor );
            writer.Write( resource.Characteristics );

            int headerSize = (int) ( writer.BaseStream.Position - headerPos );

            // Write resource data. 
            using ( SegmentedBufferWriter dataWriter = new SegmentedBufferWriter() )
            {
                resource.Write( dataWriter );
                dataWriter.WriteToStream( writer.BaseStream );
            }

            // Move back for placeholders.
            long afterPos = writer.BaseStream.Position;
            int resourceSize = (int) (afterPos - headerPos - headerSize);

            writer.Seek( (int) headerPos, SeekOrigin.Begin );
            writer.Write( resourceSize );
            writer.Write( headerSize );
            writer.Seek( (int) afterPos, SeekOrigin.Begin );
        }

        private static void Write(CodeModel.UnmanagedResourceName name, BinaryWriter writer)
        {
            // Based on ResourceWriter::WriteName (ndp/CLR/src/BCL/system/resources/resourcewriter.cs).
            if (name.IsId)
            {
                writer.Write((ushort)0xFFFF);
                writer.Write((ushort)name.Id);
            }
            else
            {
                string s =  name.Name;
                writer.Write( s.ToCharArray() );
                writer.Write((ushort) 0);

                // Align the next resource on a 4-byte boundary (1 WCHAR = 2 bytes).
                for (int i = (s.Length + 1) * 2; (i & 3) != 0; i++)
                    writer.Write((byte)0);
            }
        }
    }
}

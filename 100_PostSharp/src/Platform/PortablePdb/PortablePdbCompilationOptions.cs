/*
 * Serializes compilation options as a flat sequence of key and value pairs, each side written as a
 * NUL-terminated UTF-8 string in array order.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbCompilationOptions : PortablePdbCustomDebuggingInformation
    {
        private KeyValuePair<string,string>[] options;

        public PortablePdbCompilationOptions( KeyValuePair<string, string>[] options )
        {
            this.options = options;
        }

        public byte[] Content { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.CompilationOptions;

        public override void Serialize( BufferWriter writer )
        {
            // Each key precedes its value, and nothing else is written, so an empty array produces
            // an empty blob.
            for (int i = 0; i < this.options.Length; i++)
            {
                writer.WriteNullTerminatedStringUtf8( this.options[i].Key);
                writer.WriteNullTerminatedStringUtf8( this.options[i].Value);
            }
        }
    }
}

/*
 * Serializes tuple element names as consecutive UTF-8 strings, each followed by a zero byte, in
 * list order.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Collections.Generic;
using System.Text;

namespace PostSharp.Platform.PortablePdb
{
    sealed class PortablePdbTupleElementNamesInfo : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbTupleElementNamesInfo( IList<string> names )
        {
            this.Names = names;
        }

        public IList<string> Names { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.TupleElementNames;

        public override void Serialize( BufferWriter writer )
        {
            foreach (var name in this.Names)
            {
                writer.WriteString( name, Encoding.UTF8 );
                // The zero byte ends each name, so an empty name still contributes one byte and
                // keeps later names in position.
                writer.WriteByte( 0x00 );
            }
        }
    }
}

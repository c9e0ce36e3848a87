/*
 * Holds a list of names as a record tagged with RecordIds.NameList, and writes each name as UTF-8
 * followed by a zero byte.
 */
using PostSharp.Sdk.Buffers;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

internal sealed class NameListRecord : Record
{
    private readonly IList<string> names;

    public NameListRecord( IList<string> names )
    {
        this.names = names;
    }

    public IList<string> GetNames()
    {
        return this.names;
    }

    [SpecialName]
    public override Guid GetRecordId()
    {
        return RecordIds.NameList;
    }
    public override void WriteContent( BufferWriter writer )
    {
        // Names are written in list order, and an empty list writes no content at all.
        foreach (string name in this.GetNames())
        {
            writer.WriteString(name, Encoding.UTF8);
            writer.WriteByte((byte)0);
        }
    }
}

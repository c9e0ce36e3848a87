/*
 * Pairs a local variable's name with a byte array of flags. Together they form one custom
 * debugging item; both values can be reassigned within the assembly after construction.
 */
using System.Collections.Immutable;
using PostSharp.Sdk.CodeModel;
using PostSharp.Platform.WindowsPdb;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbDynamicLocal : CustomDebuggingInformation
    {
        public string LocalName { get; internal set; }
        public ImmutableArray<byte> Flags { get; internal set; }

        public PdbDynamicLocal(string localName, ImmutableArray<byte> flags)
        {
            this.LocalName = localName;
            this.Flags = flags;
        }
    }
}

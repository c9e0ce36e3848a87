/*
 * Custom debugging information pairing a local's name with a list of names; both can be replaced
 * from inside the assembly after construction.
 */
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbTuple : CustomDebuggingInformation
    {
        public string LocalName { get; internal set; }

        public IList<string> Names { get; internal set; }

        public PdbTuple(string localName, IList<string> names)
        {
            this.Names = names;
            this.LocalName = localName;
        }
    }
}

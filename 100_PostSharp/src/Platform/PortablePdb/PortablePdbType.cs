/*
 * Pairs a type with the documents that hold its definition; the document list is set after
 * construction and starts out null.
 */
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Platform.PortablePdb
{
    class PortablePdbType
    {
        public IType Type { get; }

        public IList<PortablePdbDocument> TypeDefinitionDocuments { get; set; }
        

        public PortablePdbType( IType type )
        {
            this.Type = type;
        }
    }
}

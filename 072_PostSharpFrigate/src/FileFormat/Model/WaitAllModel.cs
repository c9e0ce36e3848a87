/*
 * Exposes a wait-all record as its combining operator, taken from the header's subkind, and as an
 * embedded array of the wait dependencies it groups. The array is read through a single shared
 * reader instance.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct WaitAllModel : IModel
    {
        private readonly RecordAddress<WaitAllRecord> address;

        internal WaitAllModel( RecordAddress<WaitAllRecord> address )
        {
            this.address = address;
        }

        public bool IsNull => this.address.IsNull;

        public EmbeddedArray<WaitDependencyModel> Children => new( WaitAllReader.Instance, this.address );

        public unsafe WaitAllOperator Operator => (WaitAllOperator) this.address.Header->RecordSubkind;

        RecordAddress IModel.Address => this.address;

        private class WaitAllReader : IEmbeddedArrayReader<WaitDependencyModel>
        {
            private WaitAllReader() { }

            public unsafe int GetLength( RecordAddress parent ) => ((RecordAddress<WaitAllRecord>) parent).Value->Count;

            public unsafe WaitDependencyModel GetItem( RecordAddress parent, int index )
            {
                // Adding 1 to the typed pointer skips one whole WaitAllRecord, so the array of
                // record references is stored directly after the fixed part. Item i is the i-th
                // reference in that array, resolved on the parent's page.
                var item = ((RecordAddress<WaitAllRecord>) parent).Value + 1;

                var itemElement = &((RecordReference*) item)[index];

                return new WaitDependencyModel(
                    (RecordAddress<WaitDependencyExtensionRecord>) parent.Page.GetRecordAddress( itemElement->Rva, default ) );
            }

            public static WaitAllReader Instance = new();
        }
    }
}

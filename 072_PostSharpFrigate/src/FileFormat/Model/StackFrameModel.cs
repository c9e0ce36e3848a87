/*
 * Wraps one stack frame record of an exception and resolves its method signature reference on the
 * record's page.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct StackFrameModel : IModel
    {
        private readonly RecordAddress<StackFrameRecord> address;

        internal StackFrameModel( RecordAddress<StackFrameRecord> address )
        {
            this.address = address;
        }

        public StringModel MethodSignature => this.address.Page.GetRecordAddress( this.address.Value->MethodSignature ).ToModel();

        /// <summary>
        /// The source info sits inline in the frame record, so it is handed over with the page
        /// instead of being resolved.
        /// </summary>
        public SourceInfoModel SourceInfo => new SourceInfoModel( this.address.Page, this.address.Value->Source );
        RecordAddress IModel.Address => this.address;
    }
}

/*
 * Wraps a SourceInfo value together with the page it came from, because its type, method and
 * source URI fields are references that must be resolved against that page. Line and column are
 * plain numbers.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct SourceInfoModel
    {
        private readonly LogFilePage page;

        private readonly SourceInfo sourceInfo;

        internal SourceInfoModel( LogFilePage page, SourceInfo sourceInfo )
        {
            this.page = page;
            this.sourceInfo = sourceInfo;
        }

        public StringModel TypeName => this.page.GetRecordAddress( this.sourceInfo.TypeName ).ToModel();

        public StringModel MethodName => this.page.GetRecordAddress( this.sourceInfo.MethodName ).ToModel();

        public StringModel SourceUri => this.page.GetRecordAddress( this.sourceInfo.SourceUri ).ToModel();

        public short LineNumber => this.sourceInfo.LineNumber;

        public short ColumnNumber => this.sourceInfo.ColumnNumber;
    }
}

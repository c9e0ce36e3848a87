/*
 * Describes one parameter of a formatted string: its slot in the template record's parameter
 * table, plus the serialized argument value supplied for it. Each descriptor property checks for a
 * null template first and returns a neutral default instead of dereferencing.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct FormattingStringParameterModel
    {
        private readonly RecordAddress<FormattingStringRecord> address;
        private readonly int index;
        public readonly SerializedValueModel Value;

        internal FormattingStringParameterModel( RecordAddress<FormattingStringRecord> address, int index, in SerializedValueModel value )
        {
            this.address = address;
            this.index = index;
            this.Value = value;
        }

        /// <summary>
        /// Points at entry index of the template's parameter table. It is only read after the null
        /// check in the properties below.
        /// </summary>
        private FormattingStringParameterInfo* Parameter => FormattingStringRecord.GetParameter( this.address.Value, this.index );

        public StringModel ParameterName => this.address.IsNull ? default : this.address.Page.GetRecordAddress( this.Parameter->Name ).ToModel();

        public int ParameterIndex => this.address.IsNull ? 0 : this.Parameter->Index;

        public SemanticParameterKind ParameterKind => this.address.IsNull ? default : this.Parameter->Kind;

        public FormattingStringParameterAttributes ParameterAttributes => this.address.IsNull ? FormattingStringParameterAttributes.Default : this.Parameter->Attributes;
    }
}

/*
 * Wraps an untyped record address that a wait can depend on. It offers typed views of the same
 * address as an activity, a string, a wait-all group or an activity correlation. ToString prints
 * the record's kind, and Null is the default wrapper.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly struct WaitDependencyModel : IModel
    {
        private readonly RecordAddress address;

        internal WaitDependencyModel( RecordAddress address )
        {
            this.address = address;
        }

        public bool IsNull => this.address.IsNull;

        public static WaitDependencyModel Null { get; } = new();

        public override string ToString() => this.address.RecordKind.ToString();

        public ActivityModel AsActivity => this.address.ToTyped<ActivityRecord>().ToModel();

        public StringModel AsString => this.address.ToTyped<StringRecord>().ToModel();

        public WaitAllModel AsWaitAll => this.address.ToTyped<WaitAllRecord>().ToModel();

        public ActivityCorrelationExtensionModel AsActivityCorrelation => this.address.ToTyped<ActivityCorrelationExtensionRecord>().ToModel();

        RecordAddress IModel.Address => this.address;
    }
}

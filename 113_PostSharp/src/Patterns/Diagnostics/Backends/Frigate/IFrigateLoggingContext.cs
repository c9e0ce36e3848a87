using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal interface ICorrelatedContext
    {
        RecordAddress<ActivityCorrelationExtensionRecord> ActivityCorrelationAddress { get; }
    }

    internal interface IFrigateLoggingContext
    {
        void AppendChild(ActivityAddress address, bool addToLogicalContext);

        ActivityAddress Activity { get; }

        ActivityAddress LogicalActivity { get; }
    }
}

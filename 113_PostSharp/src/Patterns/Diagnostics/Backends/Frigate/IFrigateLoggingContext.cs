/*
 * Declares two internal contracts. One exposes the address of an activity correlation extension
 * record. The other is for contexts that own an activity, expose it and a logical activity, and
 * accept child activities.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal interface ICorrelatedContext
    {
        RecordAddress<ActivityCorrelationExtensionRecord> ActivityCorrelationAddress { get; }
    }

    internal interface IFrigateLoggingContext
    {
        void AppendChild(ActivityModel address, bool addToLogicalContext);

        ActivityModel Activity { get; }

        ActivityModel LogicalActivity { get; }
    }
}

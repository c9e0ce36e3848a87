// The metadata reader's share of the stand-in of DkmRuntimeInstance (the rest stands in DkmThread.cs): the runtime
// instance's id, which the reader sends with its sequence-point request. Data the host sets.
using System;

namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmRuntimeInstance
    {
        public DkmRuntimeInstanceId Id { get; set; }
    }

    public readonly struct DkmRuntimeInstanceId
    {
        public DkmRuntimeInstanceId( Guid runtimeType, uint instanceId )
        {
            this.RuntimeType = runtimeType;
            this.InstanceId = instanceId;
        }

        public Guid RuntimeType { get; }

        public uint InstanceId { get; }
    }
}

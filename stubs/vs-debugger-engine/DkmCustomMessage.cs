// Stands in for Microsoft.VisualStudio.Debugger.DkmCustomMessage of the IDE debugger's engine API (Concord, not served): a
// message between the debugger extension's components. SendHigher/SendLower hand it to the component above (the IDE
// side) or below (the debugged process's side) that the stand-in process holds (DkmProcess.HigherComponent,
// LowerComponent), or answer null where none is set. Only what the code uses.
using System;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmCustomMessage
    {
        private DkmCustomMessage( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode,
                                  object parameter1, object parameter2 )
        {
            this.Connection = connection;
            this.Process = process;
            this.SourceId = sourceId;
            this.MessageCode = messageCode;
            this.Parameter1 = parameter1;
            this.Parameter2 = parameter2;
        }

        public static DkmCustomMessage Create( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode,
                                               object parameter1, object parameter2 )
            => new DkmCustomMessage( connection, process, sourceId, messageCode, parameter1, parameter2 );

        public DkmTransportConnection Connection { get; }

        public DkmProcess Process { get; }

        public Guid SourceId { get; }

        public int MessageCode { get; }

        public object Parameter1 { get; }

        public object Parameter2 { get; }

        public DkmCustomMessage SendHigher() => this.Process?.HigherComponent?.Invoke( this );

        public DkmCustomMessage SendLower() => this.Process?.LowerComponent?.Invoke( this );
    }
}

// Stands in for Microsoft.VisualStudio.Debugger.DkmCustomMessage of the IDE debugger's engine API (Concord, not served): a
// message between the debugger extension's components, as 093's CustomMessageHelper creates and reads it. Only what the
// code uses.
using System;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace Microsoft.VisualStudio.Debugger
{
    public class DkmCustomMessage
    {
        private DkmCustomMessage( object parameter1 )
        {
            this.Parameter1 = parameter1;
        }

        public static DkmCustomMessage Create( DkmTransportConnection connection, DkmProcess process, Guid sourceId, int messageCode,
                                               object parameter1, object parameter2 )
            => new DkmCustomMessage( parameter1 );

        public object Parameter1 { get; }
    }
}

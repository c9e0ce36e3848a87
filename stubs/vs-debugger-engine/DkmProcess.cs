// Stands in for Microsoft.VisualStudio.Debugger.DkmProcess and DkmEngineSettings of the IDE debugger's engine API
// (Concord), which NuGet does not serve: the debugged process, the engine's settings for it, and (in place of the
// engine's component chain) the components above and below that its custom messages reach. Only what the code uses.
using System;
using Microsoft.VisualStudio.Debugger.DefaultPort;

namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmProcess : DkmDataContainer
    {
        public DkmProcess( DkmEngineSettings engineSettings )
        {
            this.EngineSettings = engineSettings;
        }

        public DkmEngineSettings EngineSettings { get; }

        public Guid UniqueId { get; } = Guid.NewGuid();

        public DkmTransportConnection Connection { get; set; } = new DkmTransportConnection();

        public Func<DkmCustomMessage, DkmCustomMessage> HigherComponent { get; set; }

        public Func<DkmCustomMessage, DkmCustomMessage> LowerComponent { get; set; }
    }

    public class DkmEngineSettings
    {
        public DkmEngineSettings( bool isJustMyCodeEnabled )
        {
            this.IsJustMyCodeEnabled = isJustMyCodeEnabled;
        }

        public bool IsJustMyCodeEnabled { get; }
    }
}

// Stands in for Microsoft.VisualStudio.Debugger.DkmProcess and DkmEngineSettings of the IDE debugger's engine API
// (Concord), which NuGet does not serve: the debugged process and the engine's settings for it. Only what the code uses.
namespace Microsoft.VisualStudio.Debugger
{
    public class DkmProcess
    {
        public DkmProcess( DkmEngineSettings engineSettings )
        {
            this.EngineSettings = engineSettings;
        }

        public DkmEngineSettings EngineSettings { get; }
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

using PostSharp.Patterns.Diagnostics.Weaver.Logging;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Patterns.Diagnostics.Weaver
{
    /// <summary>
    /// The aspect-weaver plug-in of the logging library (task type <c>PostSharp.Patterns.Diagnostics</c>, the part that
    /// the library's <c>[RequirePostSharp]</c> names): binds the logging aspects to their weavers.
    /// </summary>
    internal sealed class DiagnosticsPlugIn : AspectWeaverPlugIn
    {
        public DiagnosticsPlugIn()
            : base( StandardPriorities.User )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            this.BindAspectWeaver<ILogAspect, MethodLoggingAspectWeaver>();
            this.BindAspectWeaver<ILogValueAspect, LocationLoggingAspectWeaver>();
        }
    }
}

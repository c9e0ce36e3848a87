using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.SolutionOptions;

namespace PostSharp.VisualStudio.Debugging.Client
{
    // What the woven aspects give the debugger services, which the debugger's engine creates through their
    // parameterless constructor: the option sets that the locator imports into the service's properties (from the
    // package's service repository) and the start of the initialization ([AsyncInitializedObjectAspect] once the
    // instance is constructed). In no part; unwoven, nothing else sets them.
    internal abstract partial class BaseDebuggerService
    {
        protected BaseDebuggerService()
        {
            var repository = OwnServiceRepository.RunTimeInstance;
            this.solutionOptions = (ISolutionOptions) repository?.GetService( typeof(ISolutionOptions) );
            this.advancedOptions = (IAdvancedOptions) repository?.GetService( typeof(IAdvancedOptions) );
            this.debuggerOptions = (IDebuggerOptions) repository?.GetService( typeof(IDebuggerOptions) );

            this.BeginInitialize();
        }
    }
}

// Namespaces of the IDE debugger's engine API (Concord, not served) and of its symbol reader's interop (Dia2Lib) that 093
// imports but of which the built code uses no type: declared so that its using directives resolve.
namespace Microsoft.VisualStudio.Debugger.Clr.SteppingReentryResolvers
{
}

namespace Microsoft.VisualStudio.Debugger.Compose
{
}

namespace Microsoft.VisualStudio.Debugger.Intervals
{
}

namespace Microsoft.VisualStudio.Debugger.Constants
{
}

namespace Dia2Lib
{
}

namespace Microsoft.VisualStudio.Debugger.Clr.NativeVarInfo
{
}

namespace Microsoft.VisualStudio.Debugger.CustomRuntimes
{
}

namespace Microsoft.VisualStudio.Debugger.Exceptions
{
}

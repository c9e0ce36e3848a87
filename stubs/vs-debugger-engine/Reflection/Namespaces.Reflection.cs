// Namespaces of the IDE debugger's engine API (Concord) and of the PDB reader's interop (Dia2Lib), neither served, that
// 093's metadata reader (Reflection/) imports but of which it uses no type: declared so that its using directives resolve.
namespace Dia2Lib
{
}

namespace Microsoft.VisualStudio.Debugger.CallStack
{
}

namespace Microsoft.VisualStudio.Debugger.Stepping
{
}

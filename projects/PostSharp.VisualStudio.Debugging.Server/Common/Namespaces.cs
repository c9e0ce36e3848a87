// Namespaces of the shared Common code that 093's newer server files import (the inspection query processor,
// Common.CorDebug; the stepper service, Common.DkmWrappers) but whose types, where any are used, stand in 093's
// Server.CorDebug and Server.DkmWrappers (joined by the global usings): declared so that the directives resolve.
namespace PostSharp.VisualStudio.Debugging.Common.CorDebug
{
}

namespace PostSharp.VisualStudio.Debugging.Common.DkmWrappers
{
}

// 093's DebuggerExtension imports a Server.Configuration namespace of which it uses no type.
namespace PostSharp.VisualStudio.Debugging.Server.Configuration
{
}

// Namespaces of the IDE debugger's engine API (Concord, not served) that 093 imports but of which the built code uses no
// type yet: declared so that its using directives resolve.
namespace Microsoft.VisualStudio.Debugger.Clr.SteppingReentryResolvers
{
}

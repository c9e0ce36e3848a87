using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PostSharp.VisualStudio.Debugging.Server.Tests")]
// The IDE-side debugger client (in the package assembly) reads frames through the metadata reader and wrappers.
[assembly: InternalsVisibleTo("PostSharp.VisualStudio.Package")]

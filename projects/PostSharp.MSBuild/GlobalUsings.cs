// The main-line files use the client's helpers (ToolInvocationHelper, logger extensions) and the NetCore constants
// from other namespaces without naming them; these usings join them.
global using PostSharp.Compiler.Client;
global using PostSharp.MSBuild.NetCore;

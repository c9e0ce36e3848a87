using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PostSharp.VisualStudio.Debugging.Server.Tests")]

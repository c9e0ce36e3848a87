using System.Runtime.CompilerServices;

// The settings programs' C# module initializers take 121's internal ModuleInitializerAttribute from here (built once).
[assembly: InternalsVisibleTo( "PostSharp.Settings" )]
[assembly: InternalsVisibleTo( "PostSharp.Settings.UI" )]
[assembly: InternalsVisibleTo( "PostSharp.HQ.v3.0" )]

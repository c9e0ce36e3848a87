// Stands in for the native CLR hosts of the .NET Framework tools (postsharp-x64.exe, postsharp-x86.exe: Windows programs
// that no part holds), which load the runtime, make PostSharp.Hosting.PostSharpDomainManager the manager of the domain
// and start it. This managed program, run under Mono, starts the manager the same way: Start(false) runs the console
// program on the process's command line. It does not load the runtime with the configuration file that /config names
// (Mono reads the program's own .config).
internal static class NativeHost
{
    private static int Main()
    {
        return PostSharp.Hosting.PostSharpDomainManager.Current.Start( false );
    }
}

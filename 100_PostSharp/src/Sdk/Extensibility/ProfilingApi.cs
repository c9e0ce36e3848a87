using System.Diagnostics;

namespace PostSharp.Sdk.Extensibility
{
  internal static class ProfilingApi
  {
    [Conditional( "PROFILINGAPI" )]
    public static void Initialize()
    {
#if PROFILINGAPI
      PostSharp.Sdk.DiagnosticsTracing.ProfilingApi.Initialize();
#endif
    }

    [Conditional( "PROFILINGAPI" )]
    public static void MemoryDump()
    {
#if PROFILINGAPI
      PostSharp.Sdk.DiagnosticsTracing.ProfilingApi.WriteMemoryDump();
#endif
    }
  }
}

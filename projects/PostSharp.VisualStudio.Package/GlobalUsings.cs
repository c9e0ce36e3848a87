// The package's line (034) names the settings library's profiling aspects ([MainThreadPerformanceMonitorAspect],
// [Profile]) from PostSharp.Settings; the settings library keeps them in PostSharp.Settings.Profiling.
global using PostSharp.Settings.Profiling;
// 038's Roslyn helpers, which the 034 language adapters call, keep the namespaces of the SinceVS140 assembly; they in
// turn name the package's syntax-node identifier.
global using PostSharp.VisualStudio.SinceVS140.Services;
global using PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp;
global using PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic;
global using PostSharp.VisualStudio.Services.Language;
global using PostSharp.VisualStudio.Services.Language.CSharp;
global using PostSharp.VisualStudio.Services.Language.VisualBasic;
// The quick actions name the settings library's main-thread monitoring aspect [MainThreadPerformance]; the settings
// library declares it as MainThreadPerformanceMonitorAspect.
global using MainThreadPerformanceAttribute = PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAspect;
// The package's line (034) names the settings library's ExceptionHandler and ShowExceptionEventArgs from
// PostSharp.Settings; the settings library keeps them in PostSharp.Settings.ErrorHandling.
global using PostSharp.Settings.ErrorHandling;
// The debugger client (034 Debugging/Client) names the debugger extension's older Server.RuntimeInterfaces and
// Server.Reflection namespaces; the interfaces it reads are the shared ones of Debugging.Common (093, built in the
// extension's assembly), and its trace and stepper options are the shared ones of Debugging.Common.
global using PostSharp.VisualStudio.Debugging.Common;
global using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
global using PostSharp.VisualStudio.Debugging.Common.Reflection;
global using PostSharp.VisualStudio.Debugging.Common.Diagnostics;

// The package's line (034) names the settings library's profiling aspects ([MainThreadPerformanceMonitorAspect],
// [Profile]) from PostSharp.Settings; the settings library keeps them in PostSharp.Settings.Profiling.
global using PostSharp.Settings.Profiling;

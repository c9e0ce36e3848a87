namespace PostSharp.MSBuild.NetCore;

// Corresponds to the Target.Image method argument.
enum TargetDependencyImageKind
{
    /// <summary>
    /// Names mirror the Target.Image argument; keep them in step.
    /// </summary>
    Lib,
    RuntimeLib,
    RuntimeNative,
}

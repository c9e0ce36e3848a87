namespace PostSharp.MSBuild.NetCore;

// Corresponds to the Target.Kind method argument.
enum TargetDependencyKind
{
    /// <summary>
    /// Names mirror the Target.Kind argument; keep them in step.
    /// </summary>
    Package,
    Project
}

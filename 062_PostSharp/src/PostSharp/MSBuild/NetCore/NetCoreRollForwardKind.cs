namespace PostSharp.MSBuild.NetCore;

// https://learn.microsoft.com/en-us/dotnet/core/versions/selection#framework-dependent-apps-roll-forward
// Corresponds to values of MSBuild property RollForward.
public enum NetCoreRollForwardKind
{
    /// <summary>
    /// Names mirror the RollForward values, so renaming a member breaks that correspondence.
    /// </summary>
    Disable,
    LatestPatch,
    Minor,
    Major,
    LatestMinor,
    LatestMajor,
}

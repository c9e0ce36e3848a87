/*
 * Compatibility rule that ties one source framework to one target framework, each optionally
 * bounded by an inclusive version range. The constructor fixes both frameworks and all four
 * bounds. IsCompatible then tests a platform/runtime pair, reading their versions from the XML
 * elements through FrameworkParser. It gives a verdict only when both frameworks are the ones this
 * rule names.
 */
using System;
using System.Xml.Linq;

internal sealed class FrameworkMappingRule : FrameworkCompatibilityRule
{
    private readonly TargetFrameworkBase sourceFramework;
    /// <summary>
    /// A null bound in any of these four fields leaves that side unbounded.
    /// </summary>
    private readonly Version minSourceFrameworkVersion;
    private readonly Version maxSourceFrameworkVersion;

    private readonly TargetFrameworkBase targetFramework;
    private readonly Version minTargetFrameworkVersion;
    private readonly Version maxTargetFrameworkVersion;

    public override TargetFrameworkBase SourceFramework
    {
        get
        {
            return sourceFramework;
        }
    }

    public override TargetFrameworkBase TargetFramework
    {
        get
        {
            return targetFramework;
        }
    }

    public FrameworkMappingRule(TargetFrameworkBase sourceFramework, Version minSourceFrameworkVersion, Version maxSourceFrameworkVersion, TargetFrameworkBase targetFramework, Version minTargetFrameworkVersion, Version maxTargetFrameworkVersion)
    {
        this.sourceFramework = sourceFramework;
        this.minSourceFrameworkVersion = minSourceFrameworkVersion;
        this.maxSourceFrameworkVersion = maxSourceFrameworkVersion;
        this.targetFramework = targetFramework;
        this.minTargetFrameworkVersion = minTargetFrameworkVersion;
        this.maxTargetFrameworkVersion = maxTargetFrameworkVersion;
    }

    public override bool? IsCompatible(TargetFrameworkBase platform, XElement platformFrameworkElement, TargetFrameworkBase runtime, XElement runtimeFrameworkElement)
    {
        // Frameworks are compared with ==, and for any other pair the rule returns null instead of
        // false.
        if (platform == sourceFramework && runtime == targetFramework)
        {
            // Each bound is inclusive: for example, source bounds of 4.0 to null accept platform
            // version 4.5, while a target maximum of 4.0 rejects runtime 4.5.
            return
                    (this.minSourceFrameworkVersion == null || this.minSourceFrameworkVersion <= FrameworkParser.GetFrameworkName(platformFrameworkElement).Version)
                 && (this.maxSourceFrameworkVersion == null || this.maxSourceFrameworkVersion >= FrameworkParser.GetFrameworkName(platformFrameworkElement).Version)
                 && (this.minTargetFrameworkVersion == null || this.minTargetFrameworkVersion <= FrameworkParser.GetFrameworkName(runtimeFrameworkElement).Version)
                 && (this.maxTargetFrameworkVersion == null || this.maxTargetFrameworkVersion >= FrameworkParser.GetFrameworkName(runtimeFrameworkElement).Version);
        }

        return null;
    }
}

/*
 * Holds the package, command set and image identifiers twice: as constant strings, which attribute
 * arguments can take, and as Guid values for runtime code.
 */
using System;

namespace PostSharp.VisualStudio
{
  public static class GuidList
  {
    public const string guidPostSharpPackagePkgString = "A3BC2802-87E4-4BFA-B3B4-169728639FB2";
    public const string guidPostSharpPackageCmdSetString = "8D8166CC-6397-40A7-9E2F-916F74C975A7";
    public const string guidImagesString = "9F847D34-8B7C-43E7-9B7C-C179466B41AA";
    public const string guidDynamicMenuDevelopmentCmdSetString = "9EE16BA8-A174-4496-8B0E-01E00C895D47";

    /// <summary>
    /// Each Guid is parsed from its constant during type initialization, so a malformed string
    /// makes the first access to GuidList throw a TypeInitializationException.
    /// </summary>
    public static Guid guidPostSharpPackagePkg = new Guid(guidPostSharpPackagePkgString);
    public static Guid guidPostSharpPackageCmdSet = new Guid(guidPostSharpPackageCmdSetString);
    public static Guid guidImages = new Guid(guidImagesString);
    public static Guid guidDynamicMenuDevelopmentCmdSet = new Guid(guidDynamicMenuDevelopmentCmdSetString);
  };
}

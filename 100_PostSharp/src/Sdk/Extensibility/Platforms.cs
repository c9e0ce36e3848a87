/*
 * Describes a target runtime (framework name, processor architecture, native pointer size) and
 * produces candidate folders where its reference assemblies may live. Create chooses the
 * PlatformInfo subtype from the framework identifier, and each subtype overrides
 * GetReferenceAssembliesPaths to yield its own folder list. GetNativePlatform asks a registered
 * IPlatformInfoProvider first and otherwise builds and caches a .NET Framework platform for the
 * running process. AssembleOptions is a separate settings holder for assembling a source file into
 * a target file, optionally signed.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;


using PostSharp.Sdk.CodeModel.MSBuild;
using PostSharp.CodeModel;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Serialization;

using PostSharp.Sdk.AspectWeaver.Composition;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.Extensibility.Tasks;
using System.Runtime.Versioning;
using PostSharp.Sdk.Utilities.Xml;
using PostSharp.Sdk.CodeModel.BindingMaps;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Extensibility.Errors;
using MSBuild = PostSharp.Sdk.CodeModel.MSBuild;
using PostSharp.Sdk.Bindings;
using PostSharp.Sdk;
using PostSharp.Sdk.Bindings.ReflectionBindings;
using PostSharp.Sdk.User;

#endregion

internal class NetFrameworkPlatformInfo : PlatformInfo
{
    internal NetFrameworkPlatformInfo( FrameworkName frameworkName, AssemblyProcessorArchitecture processorArchitecture )
        : base( frameworkName, processorArchitecture )
    {
    }

    /// <summary>
    /// An iterator, so nothing runs until the result is enumerated; with addAll false the sequence
    /// is empty.
    /// </summary>
    public override IEnumerable<string> GetReferenceAssembliesPaths(bool addAll)
    {
        if (!addAll)
            yield break;

        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string versionFolder;
        // Version.Build is -1 when the version has only two parts, so both -1 and 0 give the short
        // form: 4.7.2 gives "v4.7.2", while 4.0 gives "v4.0".
        if (this.Version.Build > 0)
        {
            versionFolder = string.Format("v{0}.{1}.{2}", this.Version.Major, this.Version.Minor, this.Version.Build);
        }
        else
        {
            versionFolder = string.Format("v{0}.{1}", this.Version.Major, this.Version.Minor);
        }

        // Versions 3.x and 4.0 yield two folders, the plain framework folder and the family's
        // Profile\Client folder; every other version yields the single family folder.
        if (this.TargetFrameworkFamily == TargetFrameworkFamily.NetFramework &&
            (this.Version.Major == 3 || (this.Version.Major == 4 && this.Version.Minor == 0)))
        {
            yield return System.IO.Path.Combine(programFiles, @"Reference Assemblies\Microsoft\Framework", versionFolder);
            yield return System.IO.Path.Combine(programFiles, @"Reference Assemblies\Microsoft\Framework", this.TargetFrameworkFamily.Value, versionFolder, @"Profile\Client");
            yield break;
        }

        yield return System.IO.Path.Combine(programFiles, @"Reference Assemblies\Microsoft\Framework", this.TargetFrameworkFamily.Value, versionFolder);
    }
}

namespace PostSharp.Sdk.Extensibility
{
  public class PlatformInfo: ITargetFramework
  {
    static PlatformInfo nativePlatform;

    readonly int? nativePointerSize;
    public bool TailCallUnsupported { get; protected set; }

    public FrameworkName Name {get;}
    public string FrameworkMoniker =>
        FrameworkNameHelpers.ToMonikerNoProfile(Name);

    public TargetFrameworkFamily TargetFrameworkFamily { get; private set; }
    public string FrameworkProfile => Name.Profile;
    public Version Version => Name.Version;
    public int? NativePointerSize => this.nativePointerSize;

    /// <summary>
    /// The pointer size is 8 for Amd64 and IA64 and 4 for Arm and X86; any other architecture
    /// leaves it null.
    /// </summary>
    internal PlatformInfo( FrameworkName frameworkName, AssemblyProcessorArchitecture processorArchitecture )
    {
        this.TargetFrameworkFamily = new TargetFrameworkFamily( frameworkName.Identifier );
        this.Name = frameworkName;

        switch (processorArchitecture)
        {
            case AssemblyProcessorArchitecture.Amd64:
            case AssemblyProcessorArchitecture.IA64:
                this.nativePointerSize = 8;
                break;
            case AssemblyProcessorArchitecture.Arm:
            case AssemblyProcessorArchitecture.X86:
                this.nativePointerSize = 4;
                break;
        }
    }

    /// <summary>
    /// The guarded ".NETCore" case is tested first, so .NETCore 5.0 gives a UwpPlatformInfo and
    /// .NETCore 4.5 falls to the next case. platformName is kept only by the UWP subtype, and any
    /// unlisted identifier gets the base class.
    /// </summary>
    public static PlatformInfo Create(FrameworkName frameworkName, FrameworkName platformName, AssemblyProcessorArchitecture processorArchitecture)
    {
        switch (frameworkName?.Identifier)
        {
            case ".NETFramework":
                {
                    return new NetFrameworkPlatformInfo(frameworkName, processorArchitecture);
                }

            case ".NETCore" when frameworkName.Version.Major>=5:
                return new UwpPlatformInfo(frameworkName, platformName, processorArchitecture);
            case ".NETCore":
                return new NetCorePlatformInfo(frameworkName, processorArchitecture);
            default:
                return new PlatformInfo(frameworkName, processorArchitecture);
        }
    }

    /// <summary>
    /// Decided only by the current process's pointer width: a 32-bit process reports X86, and any
    /// 64-bit process reports Amd64 whatever the actual CPU.
    /// </summary>
    public static AssemblyProcessorArchitecture GetNativeProcessorArchitecture()
    {
      if ( IntPtr.Size == 4 )
      {
        return AssemblyProcessorArchitecture.X86;
      }
      else
      {
        return AssemblyProcessorArchitecture.Amd64;
      }
    }

    public static PlatformInfo GetNativePlatform()
    {
      // A platform supplied by the service takes precedence and is returned uncached on each call.
      PlatformInfo tmpNativePlatform = (PlatformInfo) User.SystemServiceLocator.GetService<IPlatformInfoProvider>().GetNativePlatform();
      if ( tmpNativePlatform != null )
        return tmpNativePlatform;

      // The fallback is created on the first call that needs it and then reused; it goes through
      // Create with a .NETFramework identifier, so it is a NetFrameworkPlatformInfo with no
      // platform name.
      if ( nativePlatform == null )
        nativePlatform = Create( new FrameworkName( ".NETFramework", ApplicationInfo.FrameworkVersion ), null, GetNativeProcessorArchitecture() );

      return nativePlatform;
    }

    /// <summary>
    /// The base class knows no folders and returns an empty sequence whatever addAll is.
    /// </summary>
    public virtual IEnumerable<string> GetReferenceAssembliesPaths(bool addAll)
    {
        return new string[0];
    }
   
   /// <summary>
   /// Uses the moniker without the profile, so platforms that differ only in profile print alike.
   /// </summary>
   public override string ToString()
   {
     return this.FrameworkMoniker;
   }
  }
}

namespace PostSharp.Sdk.Extensibility
{
    public class UwpPlatformInfo : PlatformInfo
    {
        public FrameworkName Platform { get; }

        internal UwpPlatformInfo(FrameworkName frameworkName, FrameworkName platform, AssemblyProcessorArchitecture processorArchitecture)
            : base(frameworkName, processorArchitecture)
        {
            Platform = platform;
        }

        /// <summary>
        /// Platform must be non-null, since its version selects the Windows Kits folders.
        /// </summary>
        public override IEnumerable<string> GetReferenceAssembliesPaths(bool addAll)
        {
            string pathMoniker = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string platformVersion = Platform.Version.ToString();

            // The Facade folder is yielded even when addAll is false.
            yield return System.IO.Path.Combine(pathMoniker, @"C:\Program Files (x86)\Windows Kits\10\UnionMetadata", platformVersion, "Facade");

            if (addAll)
            {
                // Each SDK folder under References contributes every version subfolder it holds.
                // Directory.GetDirectories throws if the folder is absent, and this happens during
                // enumeration, not at the call.
                foreach (string sdkFolder in System.IO.Directory.GetDirectories(System.IO.Path.Combine(pathMoniker, @"C:\Program Files (x86)\Windows Kits\10\References", platformVersion)))
                {
                    foreach (string version in System.IO.Directory.GetDirectories(sdkFolder))
                    {
                        yield return version;
                    }
                }
            }
        }
    }
}

namespace PostSharp.Sdk.Extensibility
{
  /// <summary>
  /// Plain mutable settings; only the source and target files are set by the constructor, and the
  /// rest keep their default values until assigned.
  /// </summary>
  public sealed class AssembleOptions
  {
    string sourceFile;
    string targetFile;
    DebugOption debugOptions;
    string unmanagedResourceFile;
    bool signAssembly;
    string privateKeyLocation;

    public AssembleOptions ( string sourceFile, string targetFile )
    {
      this.sourceFile = sourceFile;
      this.targetFile = targetFile;
    }

    public DebugOption DebugOptions
    {
      get { return this.debugOptions; }
      set { this.debugOptions = value; }
    }

    public string UnmanagedResourceFile
    {
      get { return this.unmanagedResourceFile; }
      set { this.unmanagedResourceFile = value; }
    }


    public string SourceFile
    {
      get { return this.sourceFile; }
      set { this.sourceFile = value; }
    }

    public string TargetFile
    {
      get { return this.targetFile; }
      set { this.targetFile = value; }
    }

    public bool SignAssembly
    {
      get { return this.signAssembly; }
      set { this.signAssembly = value; }
    }

    public string PrivateKeyLocation
    {
      get { return this.privateKeyLocation; }
      set { this.privateKeyLocation = value; }
    }
  }
}

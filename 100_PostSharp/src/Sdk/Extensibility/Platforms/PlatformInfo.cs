/*
 * Models a target framework and processor architecture for assembly binding: it decides whether a
 * candidate assembly suits the platform, ranks several candidates, and lists reference assemblies.
 * The constructor normalizes the framework name, derives the pointer size and a NuGet framework,
 * and builds a comparer tied to this instance. Reference lookup runs through the internal
 * GetReferenceAssemblies, which checks HasReferenceAssemblies and HasTargetingPack, asks the
 * factory's SdkAssemblyRepository for directories, and hands them to a virtual overload that
 * subclasses override to choose what to scan. A shared Unknown instance uses the framework name
 * Any,Version=0.0.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using PostSharp.EarlyTraceExtensions;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    public abstract class PlatformInfo
    {
        

        /// <summary>
        /// Source of SDK reference directories; it is null for the Unknown instance and for
        /// factories built without a repository.
        /// </summary>
        private readonly PlatformInfoFactory factory;

        public AssemblyProcessorArchitecture ProcessorArchitecture { get; }

        /// <summary>
        /// Built from the untrimmed framework name and the platform name, and used for equality and
        /// compatibility checks against candidate assemblies.
        /// </summary>
        internal NuGet.Frameworks.NuGetFramework NuGetFramework { get; }

        public virtual string ReferencePackageName => null;

        /// <summary>
        /// When an override returns a count, the constructor passes the framework version through
        /// Trim with that count. It is read from the base constructor, so an override runs before
        /// the derived constructor body and must not depend on derived fields.
        /// </summary>
        private protected virtual int? ValidFrameworkVersionPositions { get; }

        private readonly CompatibleAssemblyComparer compatibleAssemblyComparer;

        protected PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName,
            AssemblyProcessorArchitecture processorArchitecture = AssemblyProcessorArchitecture.None)
            : this(factory, frameworkName, null, processorArchitecture)
        {
        }

        protected PlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName, FrameworkName platform,
            AssemblyProcessorArchitecture processorArchitecture = AssemblyProcessorArchitecture.None)
        {
            if (this.ValidFrameworkVersionPositions.HasValue)
            {
                this.FrameworkName = new FrameworkName(frameworkName.Identifier,
                    frameworkName.Version.Trim(this.ValidFrameworkVersionPositions.Value));
            }
            else
            {
                this.FrameworkName = frameworkName;
            }
            this.PlatformName = platform;
            // Pointer size follows the architecture: 8 for Amd64, IA64 and Arm64, and 4 for X86
            // and Arm. Any other value, such as None or MSIL, leaves NativePointerSize null.
            switch (processorArchitecture)
            {
                case AssemblyProcessorArchitecture.Amd64:
                case AssemblyProcessorArchitecture.IA64:
                case AssemblyProcessorArchitecture.Arm64:
                    this.NativePointerSize = 8;
                    break;
                case AssemblyProcessorArchitecture.X86:
                case AssemblyProcessorArchitecture.Arm:
                    this.NativePointerSize = 4;
                    break;
            }
            this.ProcessorArchitecture = processorArchitecture;
            this.factory = factory;
            // Converted from the original frameworkName rather than the trimmed FrameworkName, so
            // the two can differ in version components when ValidFrameworkVersionPositions is set.
            this.NuGetFramework = frameworkName.ToNuGetFramework(platform);
            this.compatibleAssemblyComparer = new CompatibleAssemblyComparer(this);
        }

        /// <summary>
        /// A platform whose architecture is None accepts anything. Otherwise neutral assemblies
        /// (None, MSIL, No) pass and any other architecture must match exactly, so an X86 platform
        /// rejects an Amd64 assembly.
        /// </summary>
        private bool IsProcessorArchitectureCompatible(AssemblyProcessorArchitecture processorArchitecture)
        {
            if (this.ProcessorArchitecture == AssemblyProcessorArchitecture.None)
            {
                return true;
            }

            switch (processorArchitecture)
            {
                case AssemblyProcessorArchitecture.None:
                case AssemblyProcessorArchitecture.MSIL:
                case AssemblyProcessorArchitecture.No:
                    return true;
                default:
                    return processorArchitecture == this.ProcessorArchitecture;
            }
        }

        /// <summary>
        /// Uses NuGet's default rules, with this platform as the target and the assembly's
        /// framework as the candidate.
        /// </summary>
        private protected virtual bool IsFrameworkCompatible(NuGet.Frameworks.NuGetFramework framework)
        {
            return NuGet.Frameworks.DefaultCompatibilityProvider.Instance.IsCompatible(this.NuGetFramework, framework);
        }

        /// <summary>
        /// Architecture is checked before framework. An assembly whose framework converts to null
        /// passes the framework test, and an exact NuGetFramework match skips the compatibility
        /// provider.
        /// </summary>
        protected virtual bool IsAssemblyCompatibleCore(IAssemblyIdentity assembly,
            out AssemblyMatchResult mismatchReason)
        {
            if (!this.IsProcessorArchitectureCompatible(assembly.ProcessorArchitecture))
            {
                mismatchReason = AssemblyMatchResult.ProcessorArchitectureMismatch;
                return false;
            }

            NuGet.Frameworks.NuGetFramework? assemblyFramework = assembly.TargetFramework.ToNuGetFramework();
            if (assemblyFramework != null 
                && !this.NuGetFramework.Equals(assemblyFramework)
                && !this.IsFrameworkCompatible(assemblyFramework))
            {
                mismatchReason = AssemblyMatchResult.IncompatiblePlatform;
                return false;
            }

            mismatchReason = AssemblyMatchResult.None;
            return true;
        }



        public bool IsAssemblyCompatible(IAssemblyIdentity assembly, out AssemblyMatchResult mismatchReason)
        {
            using ( EarlyTrace.AssemblyBinder?.Activity( "IsAssemblyCompatible(this={0}, assembly={1})"
                , this
                , assembly ) )
            {
                var result = this.IsAssemblyCompatibleCore( assembly, out mismatchReason );
                EarlyTrace.AssemblyBinder?.WriteLine( "Returning {0}, mismatchReason={1}.", result, mismatchReason );
                return result;
            }
        }

        public virtual void Initialize( IPlatformContext platformContext ) { }

        /// <summary>
        /// An empty collection gives default, and a single match is returned without using the
        /// comparer. With two or more, candidates are sorted ascending by
        /// CompatibleAssemblyComparer and the first is taken, so the ranking is defined entirely by
        /// that comparer.
        /// </summary>
        internal T? GetBestCompatibleAssembly<T>( ICollection<T> matches, Func<T, IAssemblyIdentity> getAssemblyName )
        {
            if (matches.Count == 0)
            {
                return default;
            }

            if (matches.Count == 1)
            {
                return matches.First(  );
            }

            using ( EarlyTrace.AssemblyBinder?.Activity( "GetBestCompatibleAssembly" ) )
            {
                // Listing the inputs runs only when binder tracing is on, so getAssemblyName is
                // not called for nothing.
                if ( EarlyTrace.AssemblyBinder != null )
                {
                    foreach ( var match in matches )
                    {
                        EarlyTrace.AssemblyBinder?.WriteLine( "Input: {0}", getAssemblyName( match ) );
                    }
                }

                var selectedItem = matches.OrderBy( getAssemblyName, this.compatibleAssemblyComparer )
                    .FirstOrDefault();

                EarlyTrace.AssemblyBinder?.WriteLine( "Best: {0}", getAssemblyName( selectedItem ) );
                return selectedItem;
            }
        }

        /// <summary>
        /// Orders identities so that the preferred one sorts first: first by version, then by an
        /// exact match with the parent's framework, then by parent compatibility. Identities that
        /// tie on all three compare as 0.
        /// </summary>
        private class CompatibleAssemblyComparer : IComparer<IAssemblyIdentity>
        {
            private PlatformInfo parent;

            public CompatibleAssemblyComparer(PlatformInfo parent)
            {
                this.parent = parent;
            }

            public int Compare(IAssemblyIdentity x, IAssemblyIdentity y)
            {
                int result;
                if (x.Version != null)
                {
                    if (y.Version != null)
                    {
                        // With both versions present, the lower version sorts first; comparing 1.0
                        // with 2.0 gives a negative result, so 1.0 comes ahead.
                        result = x.Version.CompareTo(y.Version);
                        if (result != 0)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        // An identity with a version sorts ahead of one without.
                        return -1;
                    }
                }
                else if (y.Version == null)
                {
                    return 1;
                }

                NuGet.Frameworks.NuGetFramework? xFramework = x.TargetFramework.ToNuGetFramework();
                NuGet.Frameworks.NuGetFramework? yFramework = y.TargetFramework.ToNuGetFramework();

                
                // An exact match with the parent's NuGetFramework outranks a non-matching or null
                // framework. When both match, the comparison falls through to the compatibility
                // test.
                if (xFramework != null && xFramework.Equals(this.parent.NuGetFramework))
                {
                    if (yFramework == null || !yFramework.Equals(this.parent.NuGetFramework))
                    {
                        return -1;
                    }
                }
                else if (yFramework != null && yFramework.Equals(this.parent.NuGetFramework))
                {
                    return 1;
                }

                // Next, a framework that the parent accepts through IsFrameworkCompatible outranks
                // one it rejects or one that is null.
                if (xFramework != null && this.parent.IsFrameworkCompatible(xFramework))
                {
                    if (yFramework == null || !this.parent.IsFrameworkCompatible(yFramework))
                    {
                        return -1;
                    }
                }
                else if (yFramework != null && this.parent.IsFrameworkCompatible(yFramework))
                {
                    return 1;
                }

                return 0;
            }
        }

        public virtual bool HasTargetingPack => true;

        /// <summary>
        /// Gate for GetReferenceAssemblies: false returns an empty sequence without querying the
        /// SDK repository.
        /// </summary>
        public virtual bool HasReferenceAssemblies( IPlatformContext platformContext ) => this.HasTargetingPack;

        public virtual bool SupportsSerialization => false;

        public virtual bool BinarySerializerUnsafe => false;

        public virtual bool LoadAppConfigBindingRedirections => false;

        public int? NativePointerSize { get; }

        /// <summary>
        /// The base never sets this, so it stays false unless a subclass sets it.
        /// </summary>
        public bool TailCallUnsupported { get; protected set; }

        /// <summary>
        /// Taken from the possibly trimmed FrameworkName, not from NuGetFramework.
        /// </summary>
        public Version Version => this.FrameworkName.Version;

        public FrameworkName FrameworkName { get; }

        public FrameworkName PlatformName { get; }

        /// <summary>
        /// Throws NotSupportedException when the factory was built with its parameterless
        /// constructor, which leaves SdkAssemblyRepository null.
        /// </summary>
        private protected IReadOnlyList<string> GetSdkReferenceDirectories()
        {
            if ( this.factory.SdkAssemblyRepository == null )
            {
                throw new NotSupportedException( "This method is not supported when PlatformInfoFactory has been instantiated without an SdkAssemblyRepository." );
            }
            return this.factory.SdkAssemblyRepository.GetReferenceAssemblyDirectories( this.FrameworkName );
        }

        /// <summary>
        /// Defaults to the framework name text; for Unknown this is Any,Version=v0.0.
        /// </summary>
        internal virtual string GetTypeIndexDirectory( IPlatformContext platformContext, BindingContext bindingContext )
        {
            return this.FrameworkName.ToString();
        }

        /// <summary>
        /// The base lists nothing. Overrides receive null when the platform has no targeting pack.
        /// </summary>
        private protected virtual IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies( IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            return Sdk.Collections.EmptyArray<FrameworkProjectReference>.GetInstance();
        }

        internal virtual IEnumerable<IAssemblyBindingPolicy> GetBindingPolicies( IPlatformContext platformContext, BindingContext bindingContext )
        {
            return Enumerable.Empty<IAssemblyBindingPolicy>();
        }

        /// <summary>
        /// Order matters here. The repository is queried only after HasReferenceAssemblies passes
        /// and only when HasTargetingPack is true, so platforms without a targeting pack never
        /// reach the NotSupportedException in GetSdkReferenceDirectories.
        /// </summary>
        internal IEnumerable<FrameworkProjectReference> GetReferenceAssemblies( IPlatformContext platformContext )
        {
            if ( !this.HasReferenceAssemblies( platformContext ) )
            {
                return Enumerable.Empty<FrameworkProjectReference>();
            }
            IReadOnlyList<string>? referenceAssemblyDirectories = null;
            if ( this.HasTargetingPack )
            {
                referenceAssemblyDirectories = this.GetSdkReferenceDirectories();
            }
            return GetReferenceAssemblies( platformContext, referenceAssemblyDirectories );
        }

        internal virtual IAssemblyIdentity? GetRuntimeAssembly( IAssemblyName assemblyName )
        {
            return null;
        }

        /// <summary>
        /// Only overrides supply runtime assemblies; the base throws, naming FrameworkName in the
        /// message.
        /// </summary>
        internal virtual IEnumerable<FrameworkProjectReference> GetRuntimeAssemblies( IPlatformContext platformContext )
        {
            throw new NotSupportedException($"PostSharp does not support framework {this.FrameworkName} as a build-time platform.");
        }

        /// <summary>
        /// Lazy iterator: nothing is read until enumerated. A null list yields nothing and absent
        /// directories are skipped silently, so speculative paths such as Facades folders cost
        /// nothing.
        /// </summary>
        private protected IEnumerable<FrameworkProjectReference> GetAssembliesInDirectories( IEnumerable<string>? referenceDirectories )
        {
            if ( referenceDirectories == null )
            {
                yield break;
            }
            foreach ( var referenceDirectory in referenceDirectories )
            {
                if ( System.IO.Directory.Exists( referenceDirectory ) )
                {
                    foreach ( var reference in GetAssembliesInDirectory( referenceDirectory ) )
                    {
                        yield return reference;
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the top level of the directory, taking each *.dll whose binding identity can
        /// be read and skipping files for which the reader returns null.
        /// </summary>
        private protected IEnumerable<FrameworkProjectReference> GetAssembliesInDirectory(string directory,
            FrameworkName? frameworkName = null, bool assertNotEmpty = false )
        {
            bool empty = true;

            var files = System.IO.Directory.GetFiles( directory, "*.dll" );
            foreach ( var referenceFileName in files )
            {
                var id = AssemblyIdentityReader.GetAssemblyBindingIdentity( referenceFileName, BindingContext.Build, frameworkName );
                if ( id != null )
                {
                    empty = false;
                    yield return new FrameworkProjectReference( id, this );
                }
            }

            // Because this is an iterator, the assertion fires only once the caller has enumerated
            // every file, not when the method is called.
            if ( assertNotEmpty && empty )
            {
                throw new AssertionFailedException( "Directory '" + directory + "' does not contain any assembly." );
            }
        }

        protected virtual string ToStringCore()
        {
            return $"Framework={this.FrameworkName}, ProcessorArchitecture={this.ProcessorArchitecture}";
        }

        /// <summary>
        /// Sealed so that every subclass's text is wrapped in braces; for Unknown the result is
        /// {Framework=Any,Version=v0.0, ProcessorArchitecture=None}.
        /// </summary>
        public sealed override string ToString()
        {
            return "{" + this.ToStringCore() + "}";
        }

        
        
        public static readonly PlatformInfo Unknown = new UnknownPlatformInfo();

        private class UnknownPlatformInfo : PlatformInfo
        {
            public UnknownPlatformInfo()
                : base( null, new FrameworkName( "Any,Version=0.0" ) )
            {
            }

            private protected override IEnumerable<FrameworkProjectReference>
                GetReferenceAssemblies( IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
            {
                // Any reference-assembly request that reaches this override throws
                // NotSupportedException.
                throw new NotSupportedException( );
            }
        }
    }
}

/*
 * Describes portable class library profiles below major version 5, which declare a targeting pack.
 */
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class NetPortable4PlatformInfo : NetPortablePlatformInfo
    {
        public NetPortable4PlatformInfo( PlatformInfoFactory factory, FrameworkName frameworkName ) : base( factory, frameworkName )
        {
        }

        /// <summary>
        /// True makes the base GetReferenceAssemblies request SDK reference directories from the
        /// factory's repository.
        /// </summary>
        public override bool HasTargetingPack => true;
    }
}

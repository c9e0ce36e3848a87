/*
 * Base for Silverlight-derived platforms. It scans the SDK reference directories as given and
 * supplies one mscorlib binding policy chosen by major version, while the Mono and Xamarin
 * subclasses change only the directory list.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.Extensibility.Platforms
{
    internal class SilverlightBasedPlatformInfo : PlatformInfo
    {
        public SilverlightBasedPlatformInfo( PlatformInfoFactory factory, FrameworkName frameworkName )
            : base( factory, frameworkName )
        {
        }

        private protected override IEnumerable<FrameworkProjectReference>? GetReferenceAssemblies( IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories )
        {
            // Returns null, not an empty sequence, when no directory list was supplied.
            if (sdkReferenceDirectories == null)
            {
                return null;
            }

            return this.GetAssembliesInDirectories( sdkReferenceDirectories );
        }

        internal override IEnumerable<IAssemblyBindingPolicy> GetBindingPolicies( IPlatformContext platformContext,
                                                                                  BindingContext bindingContext )
        {
            // Lazy iterator yielding a single policy: version 5 and above gets the Silverlight 5
            // policy, and lower versions get the older one.
            if ( FrameworkName.Version.Major >= 5 )
            {
                yield return new Silverlight5MscorlibAssemblyBindingPolicy();
            }
            else
            {
                yield return new SilverlightMscorlibAssemblyBindingPolicy();
            }
        }
    }
}

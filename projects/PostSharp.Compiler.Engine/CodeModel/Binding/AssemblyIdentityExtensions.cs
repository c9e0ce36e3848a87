using System.Runtime.Versioning;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Copies of an <see cref="IAssemblyIdentity"/> (a name with its file) that differ in one property.
    /// </summary>
    public static class AssemblyIdentityExtensions
    {
        /// <summary>
        /// Gets the same identity in another binding context (the identity itself when it is already in that context).
        /// </summary>
        public static IAssemblyIdentity SetBindingContext( this IAssemblyIdentity assemblyIdentity, BindingContext bindingContext )
        {
            if ( assemblyIdentity.BindingContext == bindingContext )
                return assemblyIdentity;

            return Copy( assemblyIdentity, bindingContext, assemblyIdentity.TargetFramework );
        }

        /// <summary>
        /// Gets the same identity with a target framework.
        /// </summary>
        public static IAssemblyIdentity WithTargetFramework( this IAssemblyIdentity assemblyIdentity, FrameworkName targetFramework )
            => Copy( assemblyIdentity, assemblyIdentity.BindingContext, targetFramework );

        private static IAssemblyIdentity Copy( IAssemblyIdentity identity, BindingContext bindingContext, FrameworkName targetFramework )
            => new StandaloneAssemblyIdentity( bindingContext, identity.Path, identity.Guid, identity.Name, identity.Version, identity.Culture,
                                               identity.GetPublicKeyToken(), identity.ProcessorArchitecture, targetFramework,
                                               identity.IsReferenceAssembly, identity.IsRetargetable );
    }
}

/*
 * Loads an assembly by its reference name through Assembly.Load after writing a trace line. When
 * the identity carries a file path, that location is first registered with the domain manager. The
 * load itself always goes by name, never by path.
 */
using System.Reflection;
using System.Security;
using PostSharp.Hosting;
using PostSharp.Platform.Neutral;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    [Obfuscation(Exclude = true)]
    [SuppressUnmanagedCodeSecurity]
    internal class NativeNetFrameworkAssemblyFileLoadingService : AssemblyFileLoadingService
    {
        private readonly PostSharpDomainManager domainManager;

        public NativeNetFrameworkAssemblyFileLoadingService( PostSharpDomainManager domainManager )
        {
            this.domainManager = domainManager;
        }


        protected override Assembly LoadAssemblyImpl( IAssemblyIdentity assemblyName )
        {
            if ( assemblyName.Path != null )
                this.domainManager.SetAssemblyLocation(assemblyName);


            string reference = assemblyName.GetReferenceName();


            AssemblyLoadHelper.WriteLine("Invoking Assembly.Load({{{0}}})", reference);
            return Assembly.Load(reference);

        }
    }
}

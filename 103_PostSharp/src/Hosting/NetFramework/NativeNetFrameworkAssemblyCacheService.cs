/*
 * Applies the host's assembly binding policy to runtime-context assembly names and wraps the
 * rewritten name, returning the input name when the host yields nothing. The host call runs under
 * a platform lock into a string buffer, retried once with the length the first call leaves if it
 * fails. Disposing clears the host's file redirections.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System;
    using System.Text;
    using PostSharp.Extensibility;
    using PostSharp.Platform.NetFramework;
    using PostSharp.Reflection;
    using PostSharp.Sdk.CodeModel;

    internal class NativeNetFrameworkAssemblyCacheService : NetFrameworkAssemblyCacheService, IDisposable
    {
        private readonly PostSharpDomainManager domainManager;

        public NativeNetFrameworkAssemblyCacheService(PostSharpDomainManager domainManager)
        {
            this.domainManager = domainManager;
        }

        public override IAssemblyName EvaluateBindingPolicy(IAssemblyName assemblyName)
        {
            // Names from any other binding context are rejected with an exception before the host
            // is called.
            if(assemblyName.BindingContext != BindingContext.Runtime)
            {
                throw new ArgumentOutOfRangeException("assemblyName", "Expected a runtime context.");
            }

            var reference = assemblyName.GetBindingIdentity();

            string result;
            using ( new PlatformLock() )
            {
                // The first attempt uses a 512-character capacity, and a failed call's updated
                // length sizes the second buffer.
                int length = 512;
                StringBuilder sb = new StringBuilder(reference, length);
                if (!this.domainManager.Host.ApplyBindingPolicy(sb, ref length))
                {
                    sb = new StringBuilder(reference, length);
                    this.domainManager.Host.ApplyBindingPolicy(sb, ref length);
                }
                // A zero length after the call means no policy result, so the original name is
                // returned.
                if (length > 0)
                {
                    result = sb.ToString();
                }
                else
                {
                    result = null;
                }
            }

            if (result != null)
            {
                return AssemblyNameWrapper.GetWrapper(result, BindingContext.Runtime);
            }
            else
            {
                return assemblyName;
            }
        }

        public void Dispose()
        {
            this.domainManager.Host.ClearFileRedirections();
        }
    }
}

/*
 * Rebinds a runtime-context assembly name through the host's binding policy. The binding identity
 * is written into a StringBuilder that the host rewrites, and the whole exchange runs under
 * PlatformLock. A length of 0 afterwards keeps the original name; otherwise the rewritten text
 * becomes a new runtime name. Dispose clears the host's file redirections.
 */
using System;
using System.Text;

using PostSharp.Extensibility;
using PostSharp.Hosting;
using PostSharp.Platform.NetFramework;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal class NativeNetFrameworkAssemblyCacheService : NetFrameworkAssemblyCacheService, IDisposable
    {
        private readonly PostSharpDomainManager domainManager;

        public NativeNetFrameworkAssemblyCacheService(PostSharpDomainManager domainManager)
        {
            this.domainManager = domainManager;
        }

        public override IAssemblyName EvaluateBindingPolicy(IAssemblyName assemblyName)
        {
            // Only runtime binding names are rebound; any other context is rejected.
            if (assemblyName.BindingContext != BindingContext.Runtime)
                throw new ArgumentOutOfRangeException("assemblyName", "Expected a runtime context.");

            string reboundIdentity;

            string bindingIdentity = assemblyName.GetBindingIdentity();

            using (new PlatformLock())
            {
                // Starting capacity is 512. The host may change lenght, which drives both the
                // retry and the rebinding decision below.
                int lenght = 512;
                StringBuilder builder = new StringBuilder(bindingIdentity, 512);


                // A false result is treated as a buffer that was too small: the builder is rebuilt
                // with the capacity the host reported in lenght, and the call is repeated once.
                if (!this.domainManager.Host.ApplyBindingPolicy(builder, ref lenght))
                {
                    builder = new StringBuilder(bindingIdentity, lenght);
                    this.domainManager.Host.ApplyBindingPolicy(builder, ref lenght);
                }

                // A lenght of 0 after the call means no rebinding, so the original name is
                // returned.
                if (lenght > 0)
                {
                    reboundIdentity = builder.ToString();
                }
                else
                {
                    reboundIdentity = null;
                }
            }


            if (reboundIdentity != null)
            {
                return AssemblyNameWrapper.GetWrapper(reboundIdentity, BindingContext.Runtime);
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

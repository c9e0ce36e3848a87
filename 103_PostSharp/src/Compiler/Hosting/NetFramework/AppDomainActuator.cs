/*
 * Runs one pipe server request in a fresh full-trust application domain. The domain is named from
 * the request key and current thread and configured with the request's configuration file. An
 * entry point instantiated inside it is called through remoting, then the accessor is disposed and
 * the domain unloaded, even when the call throws. Inside the domain, the entry point sets the
 * assembly path, runs the server program and writes the exit code to the pipe as an end packet. It
 * also decides which exceptions are swallowed, reported or rethrown.
 */
using System;
using PostSharp.Compiler;
using PostSharp.Compiler.Client.Pipe;
using PostSharp.Hosting;
using PostSharp.Sdk;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal sealed class AppDomainActuator : IPipeServerActuator
    {
        /// <summary>
        /// Created inside the new domain and called through a remoting proxy, since it derives from
        /// MarshalByRefObject.
        /// </summary>
        [Serializable]
        private sealed class AppDomainEntryPoint : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new domain. It sets the assembly search path, runs
            /// PipeServerProgram, then sends the exit code as a PipeEndPacket over the request's
            /// pipe.
            /// </summary>
            internal void Main(string workingDirectory, string[] path, string[] arguments, PipeEndpoint currentPipe)
            {
                try
                {
                    PostSharpDomainManager.Current.SetPath(path);

                    PipeServerProgram program = new PipeServerProgram(workingDirectory, arguments, currentPipe);
                    int exitCode = (int)program.Execute();
                    PipeEndPacket endPacket = new PipeEndPacket(exitCode);
                    currentPipe.WritePacket(endPacket);
                }
                catch (PipeException pipeException)
                {
                    // A pipe error with this code ends the run quietly, with no report and no end
                    // packet.
                    if (pipeException.ErrorCode == WIN_ERROR_NO_DATA)
                    {
                        return;
                    }

                    // Exceptions are handed to ExceptionPackagerHelper and propagate across the
                    // domain boundary only when it returns false.
                    if (!ExceptionPackagerHelper.ReportException(pipeException))
                    {
                        throw;
                    }
                }
                catch (Exception exception)
                {
                    if (!ExceptionPackagerHelper.ReportException(exception))
                    {
                        throw;
                    }
                }
            }
        }

        private const int WIN_ERROR_NO_DATA = 232; // 0xE8



        public void Execute(PipeServerRequest request)
        {
            AppDomain domain = null;

            RemotingAccessor<AppDomainEntryPoint> accessor = null;
            try
            {
                // The name joins AppDomainKey and the managed thread id; for example, key A on
                // thread 7 gives AppDomain_A_7.
                domain = AppDomain.CreateDomain("AppDomain_" +
                                                request.AppDomainKey + "_" +
                                                System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                new System.Security.Policy.Evidence(AppDomain.CurrentDomain.Evidence),

                                                new AppDomainSetup
                                                {
                                                    LoaderOptimization = LoaderOptimization.MultiDomainHost,
                                                    DisallowApplicationBaseProbing = false,
                                                    ShadowCopyFiles = "false",
                                                    ApplicationBase = ApplicationInfo.BaseDirectory,
                                                    ConfigurationFile = request.HostConfigurationFile
                                                },
                                                new System.Security.NamedPermissionSet("FullTrust"));

                // CreateInstanceAndUnwrap returns a proxy to an object living in the new domain,
                // wrapped so it can be disposed before unloading.
                accessor = new RemotingAccessor<AppDomainEntryPoint>((AppDomainEntryPoint)
                                                                     domain.CreateInstanceAndUnwrap(typeof(AppDomainEntryPoint).Assembly.FullName,
                                                                                                    typeof(AppDomainEntryPoint).FullName), true);


                accessor.Value.Main(request.WorkingDirectory, request.Path, request.Arguments, request.Pipe);
            }
            finally
            {
                // The proxy wrapper is disposed first, then the domain is unloaded; if domain
                // creation failed, there is nothing to clean up.
                if (domain != null)
                {
                    if (accessor != null)
                    {
                        accessor.Dispose();
                    }
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}

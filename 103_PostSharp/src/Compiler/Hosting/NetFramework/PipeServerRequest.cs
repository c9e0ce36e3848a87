/*
 * Immutable carrier for one request: working directory, path entries, arguments, host
 * configuration file, domain key and pipe endpoint. AppDomainActuator builds the domain name from
 * the key and configures the domain from the file. It passes the remaining values to the entry
 * point.
 */
using PostSharp.Compiler.Client.Pipe;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    sealed class PipeServerRequest
    {
        public PipeServerRequest(string workingDirectory, string[] path, string[] arguments, string hostConfigurationFile, string appDomainKey, PipeEndpoint pipe)
        {
            this.WorkingDirectory = workingDirectory;
            this.Path = path;
            this.Arguments = arguments;
            this.HostConfigurationFile = hostConfigurationFile;
            this.AppDomainKey = appDomainKey;
            this.Pipe = pipe;
        }

        public string WorkingDirectory { get; private set; }
        public string[] Path { get; private set; }
        public string[] Arguments { get; private set; }
        public string HostConfigurationFile { get; private set; }
        public string AppDomainKey { get; private set; }
        public PipeEndpoint Pipe { get; private set; }
    }
}

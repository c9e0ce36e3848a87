namespace PostSharp.Compiler.Hosting.NetFramework
{
    /// <summary>
    /// Runs the build that a client asked the pipe server for (for instance in a new application domain, see
    /// <c>AppDomainActuator</c>), and writes its messages and end packet to the request's pipe.
    /// </summary>
    internal interface IPipeServerActuator
    {
        void Execute( PipeServerRequest request );
    }
}

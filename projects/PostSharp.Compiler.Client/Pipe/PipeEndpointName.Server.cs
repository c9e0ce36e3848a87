namespace PostSharp.Compiler.Client.Pipe
{
    // The pipe server's form of the name; the rest of the class is in the part file.
    internal sealed partial class PipeEndpointName
    {
        /// <summary>
        /// Creates the name of an endpoint that a <paramref name="discriminator"/> sets apart from the other servers of
        /// the same platform, build and version (for instance those of a test run); without one, the name is the one
        /// that the build client computes.
        /// </summary>
        public static PipeEndpointName Create( string platform, string build, string version, string discriminator )
        {
            return string.IsNullOrEmpty( discriminator )
                ? Create( platform, build, version )
                : Create( platform, build, version + "-" + discriminator );
        }
    }
}

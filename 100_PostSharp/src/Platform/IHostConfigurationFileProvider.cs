/*
 * Declares a system service that exposes the path of the host configuration file.
 */
using System.Reflection;

namespace PostSharp.Platform
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IHostConfigurationFileProvider : ISystemService
    {
        string HostConfigurationFile { get; }
    }
}

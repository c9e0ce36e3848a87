/*
 * Supplies the path of the host configuration file, either given explicitly or derived from the
 * main module's location.
 */
using System.Reflection;
using PostSharp.Sdk;

namespace PostSharp.Platform.Neutral
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    class HostConfigurationFileProvider : IHostConfigurationFileProvider
    {
        public HostConfigurationFileProvider()
        {
            // Appends ".config" to the main module path, so a module at tool.exe yields
            // tool.exe.config.
            this.HostConfigurationFile = ApplicationInfo.MainModuleLocation + ".config";
        }

        public HostConfigurationFileProvider( string hostConfigurationFile )
        {
            this.HostConfigurationFile = hostConfigurationFile;
        }

        public string HostConfigurationFile { get; }
    }
}

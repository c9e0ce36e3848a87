/*
 * Represents an instance known only by a version string, with a fixed name prefix.
 */
namespace PostSharp.Settings.Vsx.VisualStudio
{
    public class RegistryVisualStudioInstance : VisualStudioInstance
    {
        /// <summary>
        /// Version 1.2 gives "Visual Studio 2015 (1.2)".
        /// </summary>
        public RegistryVisualStudioInstance( string installationVersion )
            : base( "Visual Studio 2015 (" + installationVersion + ")", installationVersion )
        {
        }
    }
}

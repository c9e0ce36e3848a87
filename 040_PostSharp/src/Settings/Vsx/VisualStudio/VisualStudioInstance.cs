/*
 * Abstract base for a Visual Studio instance with a display name and a version, both fixed at
 * construction.
 */
namespace PostSharp.Settings.Vsx.VisualStudio
{
    public abstract class VisualStudioInstance
    {
        /// <summary>
        /// Takes the display name before the version.
        /// </summary>
        protected VisualStudioInstance( string displayName, string installationVersion )
        {
            this.Version = installationVersion;
            this.DisplayName = displayName;
        }

        public string Version { get; }

        public string DisplayName { get; }
    }
}

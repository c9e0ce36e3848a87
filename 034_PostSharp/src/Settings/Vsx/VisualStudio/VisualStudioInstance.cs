/*
 * Abstract base holding a display name and version string, fixed at construction; subclasses
 * decide how the name is built.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx.VisualStudio
{
    public abstract class VisualStudioInstance
    {
        /// <summary>
        /// Both values are stored as passed, unchecked.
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

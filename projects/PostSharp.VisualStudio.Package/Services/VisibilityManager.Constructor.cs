namespace PostSharp.VisualStudio.Services
{
    // The constructor the manager's factory method calls, which no copy of the class holds: the manager keeps its
    // visibilities under this registry key of the options.
    internal partial class VisibilityManager
    {
        private VisibilityManager( string registryKeyName )
        {
            this.registryKeyName = registryKeyName;
        }
    }
}

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    // The adapter's imports are the package manager's services through the NuGet bridge's interfaces, which the IDE
    // does not export (the bridge's type forwarding onto the package manager's objects stays out): they stay unset, and
    // the adapter reports itself unavailable. It starts its initialization once constructed, as
    // [AsyncInitializedObjectAspect] does, so that the NuGet service's initialization, which waits for its adapters,
    // completes.
    internal partial class NuGet3Adapter
    {
        public NuGet3Adapter()
        {
            this.BeginInitialize();
        }
    }
}

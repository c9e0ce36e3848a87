namespace PostSharp.Platform
{
    /// <summary>
    /// Attaches a debugger to the current process.
    /// </summary>
    public interface IDebuggingService : ISystemService
    {
        void Launch();
    }
}

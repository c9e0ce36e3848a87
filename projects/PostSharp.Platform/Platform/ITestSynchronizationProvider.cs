namespace PostSharp.Platform
{
    /// <summary>
    /// Lets a test hold production code at a named synchronization point.
    /// </summary>
    public interface ITestSynchronizationProvider
    {
        void SyncPoint( string synchronizationPointName );
    }
}

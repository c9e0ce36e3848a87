namespace PostSharp.Platform
{
    /// <summary>
    /// Throws a fault at a named point of production code when a test asks for it.
    /// </summary>
    public interface IFaultInjector
    {
        void Inject( string injectionPointName );
    }
}

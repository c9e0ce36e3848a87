namespace PostSharp.Platform
{
    /// <summary>
    /// Marks a service that <see cref="SystemServiceLocator"/> holds, one implementation per interface.
    /// </summary>
    public interface ISystemService
    {
    }
}

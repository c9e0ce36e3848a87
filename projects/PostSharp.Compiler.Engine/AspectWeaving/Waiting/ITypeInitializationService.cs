using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// The service (task <see cref="TypeInitializationTask"/>) that gives the project's <see cref="TypeInitializationManager"/>.
    /// </summary>
    public interface ITypeInitializationService : IService
    {
        TypeInitializationManager TypeInitializationManager { get; }
    }
}

using System.Reflection;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// The project that the weaver is building, as seen by build-time code (aspects, validators, services).
    /// </summary>
    public interface IProject
    {
        /// <summary>
        /// Gets a service of the project.
        /// </summary>
        /// <param name="throwIfMissing">Whether to throw an exception when the project has no such service.</param>
        T GetService<T>( bool throwIfMissing = true ) where T : class, IService;

        /// <summary>
        /// Gets a service of the project, or <c>null</c> when the project has none.
        /// </summary>
        T GetServiceChecked<T>() where T : class, IService;

        /// <summary>
        /// Evaluates an expression of project properties (for instance <c>{$MSBuildProjectFullPath}</c>).
        /// </summary>
        string EvaluateExpression( string expression );

        /// <summary>
        /// Gets the assembly being built, loaded for reflection.
        /// </summary>
        Assembly TargetAssembly { get; }

        /// <summary>
        /// Gets the assembly being built.
        /// </summary>
        /// <param name="throwIfMissing">Whether to throw an exception when it cannot be loaded.</param>
        Assembly GetTargetAssembly( bool throwIfMissing );

        IStateStore StateStore { get; }
    }
}

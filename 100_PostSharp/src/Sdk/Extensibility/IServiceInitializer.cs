using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Deprecated. Derive the service from Task and implement Initialize.
    /// </summary>
    [Obsolete( "Derive the service from Task and implement Initialize.", true )]
    public interface IServiceInitializer<T> : IService
    {
        /// <summary>
        /// Initializes the service.
        /// </summary>
        /// <returns>Control flow status</returns>
        bool InitializeService(); 
    }

    /// <summary>
    /// Deprecated.
    /// </summary>
    [Obsolete( "Derive the service from Task and implement Initialize.", true )]
    public interface IServiceObjectInitializer
    {
        /// <summary>
        /// Initializes an object passed to the service constructor.
        /// </summary>
        /// <returns>Control flow status</returns>
        bool InitializeServiceObject(IServiceLocator serviceLocator);
    }
}

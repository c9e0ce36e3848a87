/*
 * Defines lookup of IService implementations: all services of a type or a single one, plus a
 * service that lists services of T.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    public interface IProjectServiceProvider
    {
        IEnumerable<T> GetServices<T>()
            where T : class, IService;

        T GetService<T>(bool throwing = true)
            where T : class, IService;

    }

    public interface IServiceProvider<T> : IService
        where T : IService
    {
        IEnumerable<T> GetServices();
    }
}

/*
 * Resolves a logger by reading the role's configuration from LoggingServices.Roles and asking that
 * configuration's current backend for the type's source.
 */
using System;

namespace PostSharp.Patterns.Diagnostics
{
    using Custom;

    internal sealed class LoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(string role, Type type)
        {
            var configuration = LoggingServices.Roles[role];
            return configuration.Backend.GetSource(role, type);
        }
    }
}

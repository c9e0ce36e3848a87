/*
 * A registry that holds one service instance per type and raises an event on each registration.
 */
namespace PostSharp.Patterns.Utilities
{
    using PostSharp.Patterns.Diagnostics.Custom;
    using System;

    public static class ServiceLocator
    {
        public static event EventHandler<ServiceRegisteredEventArgs> ServiceRegistered;

        /// <summary>
        /// If the previous service of the same type implements IDisposable, it is disposed before
        /// the new one replaces it and the event fires.
        /// </summary>
        public static void RegisterService<T>(T service)
            where T : class
        {
            (Entry<T>.Value as IDisposable)?.Dispose();
            Entry<T>.Value = service;
            ServiceRegistered?.Invoke(null, new ServiceRegisteredEventArgs(typeof(T)));
        }

        public static T GetService<T>()
            where T : class
        {
            return Entry<T>.Value;
        }

        /// <summary>
        /// Each closed generic Entry&lt;T&gt; has its own static field, so a lookup goes straight
        /// to the slot for that type.
        /// </summary>
        private static class Entry<T>
            where T : class
        {
            public static T Value;
        }

        /// <summary>
        /// Registers the default services before any other use of the class. A later registration
        /// of the same type replaces them and disposes them if they are disposable.
        /// </summary>
        static ServiceLocator()
        {
            // Registering the default services.
            RegisterService<ILoggerFactory>(new TraceSourceLoggerFactory());
            RegisterService<ILoggerFactoryProvider>(new TraceSourceLoggerFactory());
           
        }
    }

    public sealed class ServiceRegisteredEventArgs : EventArgs
    {
        public Type ServiceType { get; }

        internal ServiceRegisteredEventArgs(Type type)
        {
            this.ServiceType = type;
        }
    }
}

using System;

namespace PostSharp.Platform
{
    /// <summary>
    /// The fault that <see cref="FaultInjection"/> throws at an injection point.
    /// </summary>
    public sealed class InjectedFaultException : Exception
    {
        public InjectedFaultException( string injectionPointName )
            : base( $"Fault injected at '{injectionPointName}'." )
        {
            this.InjectionPointName = injectionPointName;
        }

        public string InjectionPointName { get; }
    }
}

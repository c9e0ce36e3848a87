/*
 * Maps each debugger CLR app-domain object to a single wrapper exposed as IRuntimeAppDomain.
 * Callers go through the static Get rather than the constructor, so repeated lookups for one
 * domain share one wrapper.
 */
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using D = Microsoft.VisualStudio.Debugger;
using C = Microsoft.VisualStudio.Debugger.Clr;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmClrAppDomainWrapper : IRuntimeAppDomain
    {
        /// <summary>
        /// Weak-keyed table: an entry lasts only as long as its DkmClrAppDomain key is reachable,
        /// and the table does not keep that key alive.
        /// </summary>
        private static ConditionalWeakTable<C::DkmClrAppDomain, DkmClrAppDomainWrapper> instances = new ConditionalWeakTable<C::DkmClrAppDomain, DkmClrAppDomainWrapper>();

        public static IRuntimeAppDomain Get( C::DkmClrAppDomain stepper )
        {
            // Null in gives null out, because the weak table does not accept a null key.
            if ( stepper == null )
            {
                return null;
            }
            else
            {
                return instances.GetValue( stepper, 
                    ( C::DkmClrAppDomain i ) => new DkmClrAppDomainWrapper( i ) );
            }
        }

        public C::DkmClrAppDomain DkmClrAppDomain { get; }

        public DkmClrAppDomainWrapper( C::DkmClrAppDomain appDomain )
        {
            this.DkmClrAppDomain = appDomain;
        }
       

    }
}

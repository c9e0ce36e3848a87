/*
 * Base for method-level aspects whose OnInvoke every subclass must write. The aspect builds a
 * MethodInterceptionAspectConfiguration, the same configuration type used for interception. Its
 * usage allows one instance per method and no multicast inheritance.
 */
using System;
using System.Diagnostics;
using PostSharp.Extensibility;
using PostSharp.Aspects.Configuration;
using PostSharp.Serialization;


namespace PostSharp.Aspects
{
    [Serializable]
    [Serializer( null )]
    [DebuggerStepThrough, DebuggerNonUserCode]
    [MulticastAttributeUsage(MulticastTargets.Method, AllowMultiple = false, AllowExternalAssemblies = false, PersistMetaData = false, Inheritance = MulticastInheritance.None)]
    [HasInherited]
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true)]
    public abstract class MethodImplementationAspect : MethodLevelAspect, IMethodInterceptionAspect
    {
        /// <summary>
        /// There is no default implementation here, unlike the location handlers that forward with
        /// a Proceed call.
        /// </summary>
        public abstract void OnInvoke( MethodInterceptionArgs args );

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new MethodInterceptionAspectConfiguration();
        }
    }
}

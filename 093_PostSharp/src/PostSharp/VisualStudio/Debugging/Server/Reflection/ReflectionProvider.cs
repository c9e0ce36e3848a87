/*
 * Serves reflection data for one runtime instance. Reflected modules are cached per runtime module
 * in a concurrent dictionary. The core library and PostSharp modules are found by file name on
 * first request and then kept in volatile fields. A method cache is keyed by module and method id
 * through MethodKey.
 */
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Common.Utils;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    internal class ReflectionProvider : IReflectionProvider
    {
        /// <summary>
        /// Keyed by MethodKey, which compares module and method id.
        /// </summary>
        private ConcurrentDictionary<MethodKey, ReflectedMethod> methods;
        private ConcurrentDictionary<IRuntimeModuleInstance, ReflectedModule> modules;
        private volatile IReflectedModule coreModule;
        private volatile IReflectedModule postsharpModule;

        public IRuntimeInstance RuntimeInstance { get; }

        public IRuntimeProcess Process => RuntimeInstance.Process;

        public ReflectionProvider(IRuntimeInstance runtimeInstance)
        {
            RuntimeInstance = runtimeInstance;
            methods = new ConcurrentDictionary<MethodKey, ReflectedMethod>();
            modules = new ConcurrentDictionary<IRuntimeModuleInstance, ReflectedModule>();
        }

        public IReflectedModule GetModule(IRuntimeModuleInstance runtimeModule)
        {
            // Under a race the factory may run twice, but only one ReflectedModule is stored and
            // returned for each runtime module.
            return modules.GetOrAdd(runtimeModule, m => new ReflectedModule(this, m));
        }

        public IReflectedModule GetCoreModule()
        {
            // Two threads may both miss here; both then reach GetModule and receive the same
            // cached module.
            if (coreModule != null)
                return coreModule;

            // System.Private.CoreLib.dll is the core library on .NET Core, and mscorlib.dll is the
            // core library on .NET Framework.
            var coreRuntimeModule = RuntimeInstance.FindModulesByName("System.Private.CoreLib.dll").FirstOrDefault();
            if (coreRuntimeModule == null)
            {
                coreRuntimeModule = RuntimeInstance.FindModulesByName("mscorlib.dll").FirstOrDefault();
            }
            // A miss is not cached, so a later call looks again.
            if (coreRuntimeModule == null)
                return null;

            var result = this.GetModule(coreRuntimeModule);
            this.coreModule = result;
            return result;
        }

        public IReflectedModule GetPostSharpModule()
        {
            if (postsharpModule != null)
                return postsharpModule;

            var psRuntimeModule = RuntimeInstance.FindModulesByName("PostSharp.dll").FirstOrDefault();
            // As with the core module, a missing PostSharp.dll is not remembered, and later calls
            // retry the lookup.
            if (psRuntimeModule == null)
                return null;

            var result = this.GetModule(psRuntimeModule);
            this.postsharpModule = result;
            return postsharpModule;
        }

        /// <summary>
        /// Equal when both the module (by Object.Equals) and the method id are equal; the hash
        /// combines the same two values.
        /// </summary>
        private struct MethodKey : IEquatable<MethodKey>
        {
            public IRuntimeModuleInstance Module { get; }

            public DkmClrMethodId MethodId { get; }

            public MethodKey(IRuntimeModuleInstance module, DkmClrMethodId methodId)
            {
                Module = module;
                MethodId = methodId;
            }

            public bool Equals(MethodKey other)
            {
                if (Object.Equals(Module, other.Module))
                    return MethodId.Equals(other.MethodId);
                else
                    return false;
            }

            public override bool Equals(object obj)
            {
                if (object.ReferenceEquals(obj, null))
                    return false;

                // Boxed values of other types are never equal to a MethodKey.
                return obj is MethodKey && Equals((MethodKey)obj);
            }

            public override int GetHashCode()
            {
                return HashCodeHelper.Combine(Module, MethodId);
            }
        }
    }
}

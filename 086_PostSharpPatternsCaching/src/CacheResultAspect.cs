/*
 * Intercepts a cached method and routes the call through CacheController.Context.GetValue, keyed
 * by KeyBuilder from the method, its arguments and its instance. The original method runs only as
 * the provider on a miss. ReturnValueKind picks the path: Object caches the result directly; Task
 * and GenericTask return a Task.Run task whose value is looked up or computed by waiting on the
 * original method's task. GenericTask closes its generic helpers over the run-time result type
 * through reflection and caches them per type. The profile is resolved on first use, and when it
 * is disabled the method simply proceeds.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;

using PostSharp.Aspects;
using PostSharp.Serialization;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.Helpers;

#endregion

namespace PostSharp.Patterns.Caching
{
	/// <summary>
	/// The container for the implementation of the <see cref="CacheResultAttribute"/> attribute (see <see cref="OnInvoke"/>).
	/// </summary>
	/// <typeparam name="BuildTimeReturnType">The cached value type known at build time when using it in the attribute.
	/// The actual run-time value can be a derived type (e.g. when caching an asynchronous method).</typeparam>
	[Serializer(typeof(CacheResultAspect<>.Serializer))]
    public sealed class CacheResultAspect<BuildTimeReturnType> : IMethodInterceptionAspect
    {
        /// <summary>
        /// Closed forms of GetValueFromAsyncMethod and CreateTask for one Task result type, so
        /// reflection runs once per type.
        /// </summary>
        private sealed class GenericTaskInfo
        {
            public MethodInfo GetValueFromAsyncMethod { get; set; }
            public MethodInfo CreateTask { get; set; }
        }

        /// <summary>
        /// A static field of a generic class, so each closed aspect type has its own dictionary. It
        /// is created lazily in OnInvoke and keyed by the Task result type.
        /// </summary>
        private static ConcurrentDictionary<Type, GenericTaskInfo> genericTaskInfos;

        private ReturnValueKind returnValueKind;
        private CacheItemConfiguration configuration;
        /// <summary>
        /// Resolved on the first OnInvoke and then reused. It is also serialized, so a deserialized
        /// aspect that carries one skips the lookup.
        /// </summary>
        private CacheProfileConfiguration profile;

        public CacheResultAspect(
            ReturnValueKind returnValueKind,
            CacheItemConfiguration configuration)
        {
            this.returnValueKind = returnValueKind;
            this.configuration = configuration;
        }

        protected CacheResultAspect(PortableFormatterConstructorContext context)
        {
        }

        private static object GetValueFromAsyncMethod<ReturnType>(
            MethodInterceptionArgs args)
        {
            // Blocks until the intercepted method's task completes. GetAwaiter().GetResult()
            // rethrows the task's own exception rather than an AggregateException.
            return ((Task<ReturnType>)args.ReturnValue).GetAwaiter().GetResult();
        }

        private object GetValueFromMethod(MethodInterceptionArgs args, GenericTaskInfo genericTaskInfo = null)
        {
            // Reached only as the value provider on a cache miss, so the original method executes
            // only when nothing is cached.
            args.Proceed();
            switch (returnValueKind)
            {
                case ReturnValueKind.Object:
                    return args.ReturnValue;

                case ReturnValueKind.Task:
                    return GetValueFromAsyncMethod<BuildTimeReturnType>(args);

                case ReturnValueKind.GenericTask:
                    // The closed static helper is invoked with a null target. This kind needs
                    // genericTaskInfo to be supplied.
                    return genericTaskInfo.GetValueFromAsyncMethod.Invoke(null, new object[] { args });
            }
            throw new InvalidOperationException(string.Format("The returned value kind '{0}' is unknown.",
                returnValueKind));
        }

        private object GetValue(MethodInterceptionArgs args, GenericTaskInfo genericTaskInfo = null)
        {
            var method = args.Method as MethodInfo;

            // The lambda defers running the method until GetValue finds a miss. Any wait for an
            // auto-refresh of this key happens inside GetValue.
            return CacheController.Context.GetValue(
               CacheConfiguration.KeyBuilder.BuildMethodKey(method, args.Arguments, args.Instance),
               configuration,
               () => GetValueFromMethod(args, genericTaskInfo));
        }

        private Task<ReturnType> CreateTask<ReturnType>(
            MethodInterceptionArgs args,
            GenericTaskInfo genericTaskInfo = null)
        {
            // The whole lookup runs on a pool thread, including any blocking wait on the original
            // task, and the caller gets a task of the declared result type.
            return Task.Run(() => (ReturnType)GetValue(args, genericTaskInfo));
        }

        public void OnInvoke(MethodInterceptionArgs args)
        {
            if (this.profile == null)
            {
                this.profile = CacheHelper.GetProfileAndApplyIt(configuration);
            }

            // With the profile disabled, the method runs unchanged and the cache is neither read
            // nor written.
            if (!this.profile.Enabled)
            {
                args.Proceed();
                return;
            }

            switch (returnValueKind)
            {
                case ReturnValueKind.Object:
                    args.ReturnValue = GetValue(args);
                    break;

                case ReturnValueKind.Task:
                    args.ReturnValue = this.CreateTask<BuildTimeReturnType>(args);
                    break;

                case ReturnValueKind.GenericTask:
                    // The T of Task<T> at run time. For example, a method returning Task<int>
                    // gives int, and both helpers are then closed over int.
                    Type returnType = ((MethodInfo)args.Method).ReturnType.GenericTypeArguments[0];
                    if (genericTaskInfos == null)
                    {
                        genericTaskInfos = new ConcurrentDictionary<Type, GenericTaskInfo>();
                    }
                    if (!genericTaskInfos.TryGetValue(returnType, out var genericTaskInfo))
                    {
                        Type cacheResultAspectType = GetType();
                        // Both helpers are found by name on the closed aspect type, then closed
                        // over the run-time result type.
                        MethodInfo runtimeGetValueFromAsyncMethod = cacheResultAspectType.GetMethod(
                            "GetValueFromAsyncMethod",
                            BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo runtimeCreateTask = cacheResultAspectType.GetMethod(
                            "CreateTask",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        genericTaskInfo = new GenericTaskInfo
                        {
                            GetValueFromAsyncMethod = runtimeGetValueFromAsyncMethod.MakeGenericMethod(returnType),
                            CreateTask = runtimeCreateTask.MakeGenericMethod(returnType)
                        };
                        genericTaskInfos[returnType] = genericTaskInfo;
                    }
                    // CreateTask is an instance method, so it is invoked on this aspect. The info
                    // is passed along so GetValueFromMethod can reach the closed
                    // GetValueFromAsyncMethod.
                    args.ReturnValue = genericTaskInfo.CreateTask.Invoke(this, new object[] { args, genericTaskInfo });
                    break;

                default:
                    throw new InvalidOperationException(string.Format("The returned value kind '{0}' is unknown.",
                        returnValueKind));
            }
        }

        public void RuntimeInitialize(MethodBase method)
        {
        }

        /// <summary>
        /// Customized serializer for run-time serialization.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var objTyped = (CacheResultAspect<BuildTimeReturnType>)obj;
                // These three names must match those read in DeserializeFields for the aspect
                // state to round-trip.
                initializationArguments.SetValue("returnValueKind", objTyped.returnValueKind, "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
                initializationArguments.SetValue("configuration", objTyped.configuration, "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
                initializationArguments.SetValue("profile", objTyped.profile, "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var objTyped = (CacheResultAspect<BuildTimeReturnType>)obj;
                objTyped.returnValueKind = initializationArguments.GetValue<ReturnValueKind>("returnValueKind", "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
                objTyped.configuration = initializationArguments.GetValue<CacheItemConfiguration>("configuration", "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
                objTyped.profile = initializationArguments.GetValue<CacheProfileConfiguration>("profile", "PostSharp.Patterns.Caching.CacheResultAspect`1<BuildTimeReturnType>");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                var result = new CacheResultAspect<BuildTimeReturnType>((PortableFormatterConstructorContext)null);
                return (object)result;
            }
        }
    }
}

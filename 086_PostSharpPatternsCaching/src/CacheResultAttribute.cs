using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Caching
{
	/// <summary>
	/// An custom attribute which can be used to indicate caching of return values of a method.
	/// </summary>
	/// <remarks>
	/// <para>The [CacheResult] custom attribute can only be applied on methods.</para>
	/// </remarks>
	[Serializer(typeof(CacheResultAttribute.Serializer))]
    public sealed class CacheResultAttribute : MethodLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Passed to every aspect created in ProvideAspects, and serialized with the attribute.
        /// </summary>
        private CacheItemConfiguration configuration = new CacheItemConfiguration();

        public CacheResultAttribute()
        {
        }

        protected CacheResultAttribute(PortableFormatterConstructorContext context)
        {
        }

        public string Bucket
        {
            get { return this.configuration.Bucket; }
            set { this.configuration.Bucket = value; }
        }

        public bool? AutoRefresh
        {
            get
            {
                return this.configuration.AutoRefresh;
            }
            set
            {
                this.configuration.AutoRefresh = value;
            }
        }

        public DateTimeOffset? AbsoluteExpirationOffset
        {
            get
            {
                return this.configuration.AbsoluteExpiration;
            }
            set
            {
                this.configuration.AbsoluteExpiration = value;
            }
        }

        public TimeSpan? SlidingExpirationOffset
        {
            get
            {
                return this.configuration.SlidingExpirationOffset;
            }
            set
            {
                this.configuration.SlidingExpirationOffset = value;
            }
        }

        public CacheItemPriority? Priority
        {
            get
            {
                return this.configuration.Priority;
            }
            set
            {
                this.configuration.Priority = value;
            }
        }

        /// <summary>
        /// Method executed at build time. Initializes the state of the aspect.
        /// </summary>
        /// <param name="method">Method to which the current aspect instance 
        /// has been applied.</param>
        /// <param name="aspectInfo">Unused.</param>
        public override void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
            // Derived from the target method at build time, keeping any values set on the attribute.
            var derived = new CacheItemConfiguration(method);
            if (this.configuration != null)
            {
                if (this.configuration.Bucket != null) derived.Bucket = this.configuration.Bucket;
                if (this.configuration.AutoRefresh.HasValue) derived.AutoRefresh = this.configuration.AutoRefresh;
                if (this.configuration.AbsoluteExpiration.HasValue) derived.AbsoluteExpiration = this.configuration.AbsoluteExpiration;
                if (this.configuration.SlidingExpirationOffset.HasValue) derived.SlidingExpirationOffset = this.configuration.SlidingExpirationOffset;
                if (this.configuration.Priority.HasValue) derived.Priority = this.configuration.Priority;
            }
            this.configuration = derived;
        }

        /// <summary>
        /// Method executed at build time. Checks that the method has a return value to be cached.
        /// </summary>
        /// <param name="method">Method to which the current attribute is applied.</param>
        /// <returns><b>True</b> if the method returns a value, 
        /// <b>false</b> otherwise.</returns>
        public override bool CompileTimeValidate(MethodBase method)
        {
            var methodInfo = method as MethodInfo;
            // Constructors are a MethodBase but not a MethodInfo, so they fail this check just as
            // void methods do.
            if ((methodInfo == null) || methodInfo.ReturnType == typeof(void))
            {
                // Reports a build error; returning false keeps the aspect from being applied.
                Message.Write(MessageLocation.Of(method), SeverityType.Error, "0", "The cached method has no return value to be cached.");
                return false;
            }

            return true;
        }

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            IAspect aspect;
            MethodInfo method = (MethodInfo)targetElement;
            // Only async methods take the task path. A Task returned without async goes to the
            // Object branch, which caches the Task object itself.
            if (method.GetStateMachineKind() == StateMachineKind.AsyncTask)
            {
                var cacheResultAspectType = typeof(CacheResultAspect<>);
                // For example, async Task<string> gives string.
                var returnType = method.ReturnType.GenericTypeArguments[0];
                var returnValueKind = ReturnValueKind.Task;
                // When the result is the method's own type parameter, no closed type exists at
                // build time. The aspect is closed over object, and the real type is resolved in
                // OnInvoke.
                if (returnType.IsGenericParameter)
                {
                    // async Task<T> method() { ... } -> returnValueKind must be GenericTask and patch the returnType to object
                    returnValueKind = ReturnValueKind.GenericTask;
                    returnType = typeof(object);
                }
                var cacheResultAspectClosedType = cacheResultAspectType.MakeGenericType(returnType);
                // The closed type is known only through reflection here, so the aspect is created
                // with Activator instead of new.
                aspect = (IAspect)Activator.CreateInstance(cacheResultAspectClosedType, returnValueKind, this.configuration);
            }
            else
            {
                aspect = new CacheResultAspect<object>(ReturnValueKind.Object, this.configuration);
            }

            yield return new AspectInstance(targetElement, aspect);
        }

        /// <summary>
        /// Customized serializer for run-time serialization.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var objTyped = (CacheResultAttribute)obj;
                // This key must match the one read back in DeserializeFields.
                initializationArguments.SetValue("configuration", objTyped.configuration, "PostSharp.Patterns.Caching.CacheResultAttribute");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var objTyped = (CacheResultAttribute)obj;
                objTyped.configuration = initializationArguments.GetValue<CacheItemConfiguration>("configuration", "PostSharp.Patterns.Caching.CacheResultAttribute");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                var result = new CacheResultAttribute((PortableFormatterConstructorContext)null);
                return (object)result;
            }
        }
    }
}

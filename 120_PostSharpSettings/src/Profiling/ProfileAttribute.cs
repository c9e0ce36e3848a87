/*
 * A PostSharp method-boundary aspect that measures how long each call to a decorated method takes
 * and records the sample in one static collection, keyed by the method's full name. The name is
 * built once at compile time and carried to runtime by the nested serializer. At runtime, OnEntry
 * starts a sample and stores it in the execution tag. OnYield and OnResume pause and resume it
 * across async or iterator suspensions, and OnExit stops it and records it.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Settings.ErrorHandling;
using System;
using System.Linq;
using System.Reflection;

namespace PostSharp.Settings.Profiling
{
    /// <summary>
    /// The <see cref="ProfileAttribute"/> can be used to track the execution time
    /// of class methods and properties.
    /// </summary>
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ExceptionHandlerAttribute))]
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(MainThreadPerformanceMonitorAspect))]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Validation")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "DataBinding")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Threading")]
    [Serializer(typeof(ProfileAttribute.Serializer))]
    public sealed class ProfileAttribute : OnMethodBoundaryAspect
    {
        // This field is not thread-safe but it is set at compile time, before we can make it thread-safe. So it's not problem.
        private string methodName;

        public override void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
            // For method Save on type MyApp.Orders this gives "MyApp.Orders.Save". A method with
            // no declaring type gets the placeholder prefix instead.
            this.methodName = (method.DeclaringType?.FullName ?? "<no declaring type>" ) + "." + method.Name;
            base.CompileTimeInitialize(method, aspectInfo);
        }

        /// <summary>
        /// One collection is shared by every aspect instance and thread, so all profiled methods
        /// add to it.
        /// </summary>
        public static ProfilerPerformanceDataCollection CollectedData { get; } = new ProfilerPerformanceDataCollection();

        public override void OnEntry(MethodExecutionArgs args)
        {
            var profileSample = new ProfilerSample();
            profileSample.Start();
            // The tag belongs to a single execution, so concurrent or recursive calls each keep
            // their own sample.
            args.MethodExecutionTag = profileSample;
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            var profileSample = (ProfilerSample)args.MethodExecutionTag;
            profileSample.Stop();

            // At runtime methodName holds the value restored by DeserializeFields.
            CollectedData.Add( methodName, profileSample );
        }

        public override void OnYield(MethodExecutionArgs args)
        {
            ((ProfilerSample)args.MethodExecutionTag).Pause();
        }


        public override void OnResume(MethodExecutionArgs args)
        {
            ((ProfilerSample)args.MethodExecutionTag).Resume();
        }

        public ProfileAttribute()
        {
        }

        /// <summary>
        /// Only CreateInstance calls this, and the fields are filled afterwards by
        /// DeserializeFields.
        /// </summary>
        protected ProfileAttribute( PortableFormatterConstructorContext context )
        {
        }

        /// <summary>
        /// Serialization for <see cref="ProfileAttribute"/>.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer() { }

            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var attribute = (ProfileAttribute)obj;
                // The name and scope written here must match the ones DeserializeFields reads.
                // Using nameof keeps both sides in step if the field is renamed.
                initializationArguments.SetValue( nameof(attribute.methodName), attribute.methodName, typeof(ProfileAttribute).FullName );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var attribute = (ProfileAttribute)obj;
                attribute.methodName = initializationArguments.GetValue<string>( nameof(attribute.methodName), typeof(ProfileAttribute).FullName );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                => new ProfileAttribute( null );
        }
    }
}

/*
 * Method-boundary aspect that times each execution of the method it is applied to. Each timing is
 * added to one static collection shared by all instances, keyed by the method's full name. That
 * name is built at compile time and reaches runtime through the nested Serializer. OnEntry starts
 * a ProfilerSample and stores it in the execution tag. OnYield and OnResume pause and resume that
 * sample across suspension points, and OnExit stops it and records it.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Serialization;

#pragma warning disable 414

namespace PostSharp.Settings
{
    /// <summary>
    ///     An aspect that collects diagnosting information:
    ///     execution count and execution time.
    /// </summary>
    [Serializer( typeof(ProfileAttribute.Serializer) )]
    public sealed class ProfileAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// Set only in CompileTimeInitialize; at runtime it is restored by
        /// Serializer.DeserializeFields, not by either constructor.
        /// </summary>
        private string methodName;

        public static ProfilerPerformanceDataCollection CollectedData { get; } = new ProfilerPerformanceDataCollection();

        public ProfileAttribute()
        {
        }

        public override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo )
        {
            // For method Run on type A.B this gives "A.B.Run"; a method with no declaring type
            // gives "<no declaring type>.Run".
            this.methodName = (method.DeclaringType?.FullName ?? "<no declaring type>") + "." + method.Name;
            base.CompileTimeInitialize( method, aspectInfo );
        }

        public override void OnEntry( MethodExecutionArgs args )
        {
            var sample = new ProfilerSample();
            sample.Start();
            // Keeping the sample in the execution tag gives each call its own sample, so
            // overlapping calls of one method do not share timings.
            args.MethodExecutionTag = sample;
        }

        public override void OnExit( MethodExecutionArgs args )
        {
            var sample = (ProfilerSample) args.MethodExecutionTag;
            sample.Stop();

            CollectedData.Add( this.methodName, sample );
        }

        public override void OnYield( MethodExecutionArgs args )
        {
            var sample = (ProfilerSample) args.MethodExecutionTag;
            sample.Pause();
        }

        public override void OnResume( MethodExecutionArgs args )
        {
            var sample = (ProfilerSample) args.MethodExecutionTag;
            sample.Resume();
        }

        protected ProfileAttribute( PortableFormatterConstructorContext context )
        {
        }


        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var typedObject = ((ProfileAttribute) obj);
                // The key "methodName" and the type name must match those read in
                // DeserializeFields, or the value is not found.
                initializationArguments.SetValue( "methodName", typedObject.methodName, "PostSharp.Settings.ProfileAttribute" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var typedObject = ((ProfileAttribute) obj);
                typedObject.methodName = initializationArguments.GetValue<string>( "methodName", "PostSharp.Settings.ProfileAttribute" );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // Uses the protected constructor, which leaves methodName unset until
                // DeserializeFields fills it.
                return new ProfileAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}

/*
 * Times each call of a woven method and collects the samples in one static collection shared by
 * every aspect instance. The method's full name is built once at compile time and kept in a
 * serialized field. At run time OnEntry starts a sample, OnYield and OnResume pause and resume it
 * across suspensions, and OnExit stops it and adds it under that name.
 */
using PostSharp.Aspects;
using System.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Settings
{
    [PSerializable]
    public sealed class ProfileAttribute : OnMethodBoundaryAspect
    {
        public static ProfilerPerformanceDataCollection CollectedData { get; } = new ProfilerPerformanceDataCollection();
        private string methodName;

        public override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo )
        {
            // A method with no declaring type is named "<no declaring type>.Name", e.g. "<no
            // declaring type>.Run".
            methodName = ( method.DeclaringType?.FullName ?? "<no declaring type>" ) + "." + method.Name;

            base.CompileTimeInitialize( method, aspectInfo );
        }

        public override void OnEntry( MethodExecutionArgs args )
        {
            var sample = new ProfilerSample();
            sample.Start();
            // The tag carries this call's own sample to OnYield, OnResume and OnExit, so
            // concurrent calls never share a sample.
            args.MethodExecutionTag = sample;
        }

        public override void OnExit( MethodExecutionArgs args )
        {
            var sample = (ProfilerSample) args.MethodExecutionTag;
            sample.Stop();

            CollectedData.Add( methodName, sample );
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
    }
}

/*
 * Times each invocation of the target method with a ProfilerSample and adds the finished sample to
 * a static collection under the method's full name. The name is built once in
 * CompileTimeInitialize and saved with the aspect by Serializer, so it is read back rather than
 * rebuilt when the program runs. For each invocation, OnEntry creates and starts a sample and
 * stores it in MethodExecutionTag. OnYield pauses that sample, OnResume resumes it, and OnExit
 * stops it and adds it to CollectedData. The tag is the only per-invocation state, so the other
 * three advices depend on OnEntry having run first for the same invocation.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Serialization;
using System;

namespace PostSharp.Settings
{
    /// <summary>
    /// Orders this aspect after ExceptionHandlerAttribute aspects and after aspects in the
    /// "Validation" role on the same target.
    /// </summary>
    [PostSharp.Aspects.Dependencies.AspectTypeDependency(PostSharp.Aspects.Dependencies.AspectDependencyAction.Order, PostSharp.Aspects.Dependencies.AspectDependencyPosition.After, typeof(ExceptionHandlerAttribute))]
    [PostSharp.Aspects.Dependencies.AspectRoleDependency(PostSharp.Aspects.Dependencies.AspectDependencyAction.Order, PostSharp.Aspects.Dependencies.AspectDependencyPosition.After, "Validation")]
    [PostSharp.Serialization.Serializer(typeof(ProfileAttribute.Serializer))]
    public sealed class ProfileAttribute : PostSharp.Aspects.OnMethodBoundaryAspect
    {
        /// <summary>
        /// Full name of the target, in the form type full name, a dot, then method name. It is
        /// filled by CompileTimeInitialize and restored by Serializer.DeserializeFields.
        /// </summary>
        private string methodName;

        public ProfileAttribute()
        {
        }

        /// <summary>
        /// Used only by Serializer.CreateInstance, which passes null. The field is filled
        /// afterwards by DeserializeFields.
        /// </summary>
        protected ProfileAttribute(PortableFormatterConstructorContext context)
        {
        }

        /// <summary>
        /// Works out the target's name before the base initialization runs, so the aspect already
        /// has its name when it is serialized.
        /// </summary>
        public override void CompileTimeInitialize(System.Reflection.MethodBase method, PostSharp.Aspects.AspectInfo aspectInfo)
        {
            // A method with no declaring type gets a placeholder prefix. For example, Run on
            // Demo.Worker gives "Demo.Worker.Run", while a module-level Run gives "<no declaring
            // type>.Run".
            this.methodName = (method.DeclaringType?.FullName ?? "<no declaring type>") + "." + method.Name;
            base.CompileTimeInitialize(method, aspectInfo);
        }

        /// <summary>
        /// Unlike the other advices, OnEntry's flags leave out IgnoreSetMethodExecutionTag, because
        /// it is the one advice that writes the tag.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectMethod(PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior.StepOut)]
        [PostSharp.Aspects.Internals.MethodExecutionAdviceOptimization(PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetMethod | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetException | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
        public override void OnEntry(PostSharp.Aspects.MethodExecutionArgs args)
        {
            // A new sample for each invocation keeps recursive or overlapping calls to the same
            // method from sharing one timer.
            var profilerSample = new ProfilerSample();
            profilerSample.Start();
            args.MethodExecutionTag = profilerSample;
        }

        /// <summary>
        /// OnExit, OnYield and OnResume leave out IgnoreGetMethodExecutionTag and include
        /// IgnoreSetMethodExecutionTag, because they only read the sample that OnEntry stored.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectMethod(PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior.StepOut)]
        [PostSharp.Aspects.Internals.MethodExecutionAdviceOptimization(PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetMethod | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetException | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
        public override void OnExit(PostSharp.Aspects.MethodExecutionArgs args)
        {
            // The cast depends on OnEntry having stored a ProfilerSample in the tag for this
            // invocation.
            var sample = (ProfilerSample)args.MethodExecutionTag;
            sample.Stop();
            // The sample is stopped before it is added, so the collection receives a finished
            // sample keyed by the name fixed when the aspect was built.
            ProfileAttribute.CollectedData.Add(this.methodName, sample);
        }

        /// <summary>
        /// Pauses the invocation's sample at each yield, so the sample stays paused until OnResume
        /// runs for the same invocation.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectMethod(PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior.StepOut)]
        [PostSharp.Aspects.Internals.MethodExecutionAdviceOptimization(PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetMethod | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetException | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
        public override void OnYield(PostSharp.Aspects.MethodExecutionArgs args)
        {
            ((ProfilerSample)args.MethodExecutionTag).Pause();
        }

        /// <summary>
        /// Resumes the sample that OnYield paused. OnEntry is not run again, so the same sample
        /// spans every resume of the invocation.
        /// </summary>
        [PostSharp.Aspects.Internals.DebuggerAspectMethod(PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior.StepOut)]
        [PostSharp.Aspects.Internals.MethodExecutionAdviceOptimization(PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetMethod | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetArguments | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetInstance | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetException | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | PostSharp.Aspects.Internals.MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier)]
        public override void OnResume(PostSharp.Aspects.MethodExecutionArgs args)
        {
            ((ProfilerSample)args.MethodExecutionTag).Resume();
        }

        /// <summary>
        /// One static collection shared by every ProfileAttribute instance, so samples from all
        /// profiled methods end up together and are told apart only by name.
        /// </summary>
        public static ProfilerPerformanceDataCollection CollectedData { get; } = new ProfilerPerformanceDataCollection();
       
        /// <summary>
        /// Saves and restores methodName as the aspect's only state. SerializeObject and
        /// DeserializeFields must use the same key and the same scope string, or the name comes
        /// back missing.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var aspect = (ProfileAttribute)obj;
                // Stored as an initialization argument rather than a constructor argument, because
                // CreateInstance takes nothing from the constructor arguments.
                initializationArguments.SetValue("methodName", aspect.methodName, "PostSharp.Settings.ProfileAttribute");
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var aspect = (ProfileAttribute)obj;
                // Reads the name back into the object that CreateInstance just created.
                aspect.methodName = initializationArguments.GetValue<string>("methodName", "PostSharp.Settings.ProfileAttribute");
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                // Creates an empty aspect through the protected constructor; methodName is filled
                // in afterwards by DeserializeFields.
                return new ProfileAttribute((PortableFormatterConstructorContext)null);
            }
        }
    }
}

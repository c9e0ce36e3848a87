/*
 * Aspect that calls the intercepted method again when it fails with an exception that
 * IsTransientException accepts, for both synchronous and awaited calls. OnInvoke and OnInvokeAsync
 * share one loop shape. The exception filter ShouldCatch decides whether to swallow a failure, and
 * Handle counts and logs it. Past the limit, either the configured ReturnValue is substituted or
 * the exception escapes, depending on ThrowOnFailure. Non-transient exceptions always propagate at
 * once. The nested Serializer carries ReturnValue and ThrowOnFailure into the running aspect.
 */
using System;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio
{
    [AspectTypeDependency(AspectDependencyAction.Order,
                          AspectDependencyPosition.After, typeof(RequireGuiThreadAttribute))]
    [AspectRoleDependency(AspectDependencyAction.Order,
                          AspectDependencyPosition.After, "Validation")]
    [Serializer(typeof(RetryOnTransientExceptionAttribute.Serializer))]
    [LinesOfCodeAvoided(1)]
    public class RetryOnTransientExceptionAttribute : MethodInterceptionAspect
    {
        /// <summary>
        /// This retry limit is shared by ShouldCatch and Handle. A call gets at most maxRetries + 1
        /// attempts, which is four with the current value.
        /// </summary>
        private const int maxRetries = 3;
        private bool throwOnFailure;

        private object returnValue;

        public RetryOnTransientExceptionAttribute()
        {
        }

        protected RetryOnTransientExceptionAttribute(PortableFormatterConstructorContext context)
        {
        }

        public object ReturnValue
        {
            get => returnValue;
            set => returnValue = value;
        }

        public bool ThrowOnFailure
        {
            get => throwOnFailure;
            set => throwOnFailure = value;
        }

        /// <summary>
        /// With ThrowOnFailure false, every transient exception is caught, so the loop ends only on
        /// success or when Handle passes the limit. With ThrowOnFailure true, failures seen at
        /// counts 0, 1 and 2 are caught. The fourth failure, seen at count 3, is not caught and
        /// propagates to the caller.
        /// </summary>
        private bool ShouldCatch( Exception e, int retriesCount )
        {
            return IsTransientException( e ) && ( !ThrowOnFailure || retriesCount < maxRetries );
        }

        private void Handle( Exception e, MethodInterceptionArgs args, ref int retriesCounter )
        {
            retriesCounter++;

            TraceUtility.TraceWarning("Exception during attempt {0} of calling method {1}.{2}: {3}",
                retriesCounter, args.Method.DeclaringType, args.Method.Name, e);
            // This branch is reachable only when ThrowOnFailure is false, because otherwise
            // ShouldCatch stops catching at count 3. In that case the fourth failure raises the
            // counter to 4, and the call completes with ReturnValue instead of throwing.
            if (retriesCounter > maxRetries)
            {
                args.ReturnValue = ReturnValue;
            }
        }

        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
        [MethodInterceptionAdviceOptimization(
            MethodInterceptionAdviceOptimizations.None)]
        public override void OnInvoke(MethodInterceptionArgs args)
        {
            // The counter is local to each call, so concurrent or later invocations through the
            // same aspect instance do not share a retry budget.
            var retriesCounter = 0;
            for(;;)
            {
                try
                {
                    base.OnInvoke(args);
                    break;
                }
                catch (Exception e) when (ShouldCatch(e, retriesCounter))
                {
                    // Execution gets here only when ShouldCatch accepted the exception. Because
                    // the check is a filter, exceptions it rejects leave untouched, with their
                    // original stack.
                    Handle(e, args, ref retriesCounter);
                    if (retriesCounter > maxRetries)
                    {
                        break;
                    }
                }
            }
        }

        /// <inheritdoc/>
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
        [MethodInterceptionAdviceOptimization(
            MethodInterceptionAdviceOptimizations.None)]
        public override async Task OnInvokeAsync(MethodInterceptionArgs args)
        {
            var retriesCounter = 0;
            for(;;)
            {
                try
                {
                    // Awaiting inside the try lets the filter see exceptions from the asynchronous
                    // part of the call too, not just from starting it.
                    await base.OnInvokeAsync(args);
                    break;
                }
                catch (Exception e) when (ShouldCatch(e, retriesCounter))
                {
                    Handle(e, args, ref retriesCounter);
                    if (retriesCounter > maxRetries)
                    {
                        break;
                    }
                }
            }
        }

        private static bool IsTransientException( Exception exception )
        {
            // An exception counts as transient if it is one of the recognized snapshot failures or
            // a TransientCodeModelException.
            return IsSnapshotOutOfDateException( exception ) || exception is TransientCodeModelException;
        }

        private static bool IsSnapshotOutOfDateException( Exception exception )
        {
            // Matches an InvalidOperationException either by its exact message, ignoring case, or
            // by one of the listed interop frames appearing anywhere in its stack trace. Other
            // exception types never match.
            return exception is InvalidOperationException && ( exception.Message.Equals(
                                                                   "The snapshot is out of date and can not be used anymore because the type tree has been updated. A new snapshot needs to be acquired.",
                                                                   StringComparison.OrdinalIgnoreCase ) ||
                                                               exception.StackTrace.Contains(
                                                                   "Microsoft.VisualStudio.CSharp.Services.Language.Interop.IProject.CreateFileCodeModelThroughProjectRoot" ) ||
                                                               exception.StackTrace.Contains(
                                                                   "Microsoft.RestrictedUsage.CSharp.Semantics.TypeReferencesInterop.TypeReference_GetDefinitionData" ) ||
                                                               exception.StackTrace.Contains(
                                                                   "Microsoft.RestrictedUsage.CSharp.Semantics.DefinitionsInterop.TypeDefinition_GetSourceLocations" ) );
        }

        /// <summary>
        /// Writes and reads the two settable fields by key. The keys and owner type used in
        /// SerializeObject must stay identical to those in DeserializeFields, or the values will
        /// not line up.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, Serialization.IArgumentsWriter constructorArguments,
                Serialization.IArgumentsWriter initializationArguments)
            {
                var instance = (RetryOnTransientExceptionAttribute) obj;
                initializationArguments.SetValue("<ReturnValue>k__BackingField", instance.returnValue,
                    "PostSharp.VisualStudio.RetryOnTransientExceptionAttribute");
                initializationArguments.SetValue("<ThrowOnFailure>k__BackingField", instance.throwOnFailure,
                    "PostSharp.VisualStudio.RetryOnTransientExceptionAttribute");
            }

            public override void DeserializeFields(object obj, Serialization.IArgumentsReader initializationArguments)
            {
                var instance = (RetryOnTransientExceptionAttribute) obj;
                instance.returnValue = initializationArguments.GetValue<object>("<ReturnValue>k__BackingField",
                    "PostSharp.VisualStudio.RetryOnTransientExceptionAttribute");
                instance.throwOnFailure = initializationArguments.GetValue<bool>("<ThrowOnFailure>k__BackingField",
                    "PostSharp.VisualStudio.RetryOnTransientExceptionAttribute");
            }

            public override object CreateInstance(Type type, Serialization.IArgumentsReader constructorArguments)
            {
                // Uses the protected constructor, which sets nothing; the field values are filled
                // in separately by DeserializeFields.
                return new RetryOnTransientExceptionAttribute(null);
            }
        }
    }
}

/*
 * Computes method body transformation options, adding state-machine requirement flags when the
 * transformation is a state-machine transformation instance.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    static class StateMachineTransformationInstanceExtensions
    {
        public static MethodBodyTransformationOptions GetOptionsCompatible(
            this IMethodBodyTransformationInstance transformation, 
            MetadataDeclaration originalElement,            
            MethodSemantics semantic = MethodSemantics.None)
        {
            var result = transformation.GetOptions(originalElement, semantic);
            // The state-machine flags are OR-ed onto the options the transformation itself
            // reports, so neither set removes bits from the other.
            if (transformation is IStateMachineTransformationInstance asyncInstance)
            {
                result |= asyncInstance.ToMethodBodyTransformationOptions();
            }

            return result;
        }

        /// <summary>
        /// Null gives None. Otherwise each Requires property adds its same-named flag; for example,
        /// RequiresAwaitedTask and RequiresAsyncCallId give RequiresAwaitedTask |
        /// RequiresAsyncCallId.
        /// </summary>
        public static MethodBodyTransformationOptions ToMethodBodyTransformationOptions(this IStateMachineTransformationInstance instance)
        {
            if (instance == null)
            {
                return MethodBodyTransformationOptions.None;
            }

            MethodBodyTransformationOptions options = MethodBodyTransformationOptions.None;
            if (instance.RequiresAwaitedMethod)
            {
                options |= MethodBodyTransformationOptions.RequiresAwaitedMethod;
            }
            if (instance.RequiresAwaitedTask)
            {
                options |= MethodBodyTransformationOptions.RequiresAwaitedTask;
            }
            if (instance.RequiresCustomAwaiter)
            {
                options |= MethodBodyTransformationOptions.RequiresCustomAwaiter;
            }

            if (instance.RequiresAsyncCallId)
            {
                options |= MethodBodyTransformationOptions.RequiresAsyncCallId;
            }

            return options;
        }
    }
}

/*
 * Stops advice or an aspect from applying to an async iterator state machine when the
 * unsupported-target action is Error. The two public overloads differ only in the name reported
 * and the error code: advice reports its target element with LA0197, and an aspect reports its
 * display name with LA0196. Each overload returns false after writing the error and true
 * otherwise.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectWeaver.SemanticAdvising
{
    class AsyncIteratorHelper
    {
        public static bool ValidateAsyncIteratorUse(UnsupportedTargetAction unsupportedTargetAction, StateMachineInfo stateMachineInfo, AdviceInfo advice, MetadataDeclaration target)
        {
            return ValidateAsyncIteratorUse(unsupportedTargetAction, stateMachineInfo, advice.TargetElement.ToString(), target, "LA0197");
        }

        public static bool ValidateAsyncIteratorUse(UnsupportedTargetAction unsupportedTargetAction, StateMachineInfo stateMachineInfo, AspectWeaver aspect, MetadataDeclaration target)
        {
            return ValidateAsyncIteratorUse(unsupportedTargetAction, stateMachineInfo, aspect.GetAspectDisplayName(), target, "LA0196");
        }

        private static bool ValidateAsyncIteratorUse(UnsupportedTargetAction unsupportedTargetAction, StateMachineInfo stateMachineInfo, string sourceName, MetadataDeclaration target, string errorCode)
        {
            // A null stateMachineInfo, any other state machine kind, or any action other than
            // Error passes without a message.
            if ( unsupportedTargetAction == UnsupportedTargetAction.Error &&
                 stateMachineInfo != null &&
                 stateMachineInfo.Kind == Reflection.StateMachineKind.AsyncIterator )
            {
                AspectWeaverMessageSource.Instance.Write(target, SeverityType.Error, errorCode, sourceName, target);
                return false;
            }

            return true;
        }
    }
}

using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Base type for advice weavers that need the <see cref="AdviceGroupingKey"/>.
    /// </summary>
    /// <remarks>
    /// This class should be used by advices that group several advice instances on the same
    /// target transformation unit (method, constructor) into unique implementations.
    /// </remarks>
    public abstract class GroupingAdviceWeaver : AdviceWeaver
    {
        [System.Obsolete]
        protected override AdviceGroupingKey GetGroupingKey( IAnnotationInstance adviseAnnotation )
        {
            return GetGroupingKeyInternal(adviseAnnotation);
        }

        protected override AdviceGroupingKey GetGroupingKey(AdviceInfo adviceInfo)
        {
            return GetGroupingKeyInternal(adviceInfo.Annotation);
        }

        private static AdviceGroupingKey GetGroupingKeyInternal(IAnnotationInstance annotationInstance)
        {
            MemberValuePair groupNameValue = annotationInstance.Value.NamedArguments["Master"];
            if (groupNameValue == null)
            {
                // It's the method that names the group.
                return new AdviceGroupingKey(((IMethod)annotationInstance.TargetElement).Name, true);
            }
            else
            {
                return new AdviceGroupingKey((string)groupNameValue.Value.Value, false);
            }

        }
    }
}

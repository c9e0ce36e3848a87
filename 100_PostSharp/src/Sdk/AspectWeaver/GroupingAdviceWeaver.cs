/*
 * Derives the grouping key for an advice from its annotation: the Master named argument if
 * present, otherwise the advised method's own name, flagged true.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver;

public abstract class GroupingAdviceWeaver : AdviceWeaver
{
    protected override AdviceGroupingKey? GetGroupingKey(
        AdviceInfo adviceInfo
    )
    {
        MemberValuePair? namedArgument = adviceInfo.Annotation.Value.NamedArguments["Master"];

        if (namedArgument == null)
        {
            return new AdviceGroupingKey(((IMethod)adviceInfo.Annotation.TargetElement).Name, true);
        }

        return new AdviceGroupingKey((string)namedArgument.Value.Value!, false);
    }
}

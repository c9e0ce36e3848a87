/*
 * Matches when left and right have exactly the same runtime class. A subclass counts as a
 * different type, because GetType equality is exact.
 */
#region Using Directives

using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;

#endregion

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal class SameDependencyObjectTypeCondition : AspectDependencyCondition
    {
        public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
        {
            return left.GetType() == right.GetType();
        }

        public override string FormatCondition(IAspectDependencyObject right)
        {
            return "are of the same type";
        }
    }
}

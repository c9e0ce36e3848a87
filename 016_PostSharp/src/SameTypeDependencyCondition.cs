/*
 * Dependency condition that matches when both objects have exactly the same runtime type; derived
 * types do not match.
 */
using PostSharp.Sdk.AspectInfrastructure;

internal class SameTypeDependencyCondition : AspectDependencyCondition
{
    public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
    {
        return left.GetType() == right.GetType();
    }

    public override string FormatCondition( IAspectDependencyObject right )
    {
        return "are of the same type";
    }
}

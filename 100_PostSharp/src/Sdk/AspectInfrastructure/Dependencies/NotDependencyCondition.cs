/*
 * Negates one inner dependency condition for matching and wraps the inner text in "NOT (...)" for
 * formatting.
 */
namespace PostSharp.Sdk.AspectInfrastructure.Dependencies;

public sealed class NotDependencyCondition : AspectDependencyCondition
{
    private readonly AspectDependencyCondition condition;

    public NotDependencyCondition( AspectDependencyCondition condition )
    {
        // A null condition is stored as given. ToString tolerates it and yields "NOT ()".
        this.condition = condition;
    }

    public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
    {
        return !this.condition.Match(left, right);
    }

    public override string FormatCondition( IAspectDependencyObject right )
    {
        // With an inner text of "provides the role 'x'", the result is "NOT (provides the role
        // 'x')".
        return "NOT (" + this.condition.FormatCondition( right )  + ")";
    }
    
    public override string ToString()
    {
        return "NOT (" + this.condition?.ToString() + ")";
    }
}

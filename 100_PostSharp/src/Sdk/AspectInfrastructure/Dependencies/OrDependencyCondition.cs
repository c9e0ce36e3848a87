/*
 * Combines several dependency conditions into a logical OR. Match returns true at the first inner
 * condition that matches and false only if none does. FormatCondition and ToString join the
 * parenthesised inner texts with " OR ".
 */
using System;
using System.Text;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies;

public sealed class OrDependencyCondition : AspectDependencyCondition
{
    /// <summary>
    /// Never null or empty once constructed, so Match can only return false after testing every
    /// condition.
    /// </summary>
    private readonly AspectDependencyCondition[] conditions;
    public OrDependencyCondition( params AspectDependencyCondition[] conditions )
    {
        // A null array and an empty array are both rejected with ArgumentNullException.
        if (conditions == null || conditions.Length == 0)
        {
            throw new ArgumentNullException( nameof(conditions) );
        }

        this.conditions = conditions;
    }

    public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
    {
        // The loop short-circuits on the first match. Conditions after it are never evaluated.
        foreach ( AspectDependencyCondition condition in this.conditions )
        {
            if (condition.Match( left, right ))
            {
                return true;
            }
        }

        return false;
    }

    public override string FormatCondition( IAspectDependencyObject right )
    {
        StringBuilder builder = new StringBuilder();

        for ( int i = 0; i < this.conditions.Length; i++ )
        {
            if (i > 0)
            {
                builder.Append( " OR " );
            }

            builder.Append( '(' );
            // For two conditions this gives "(x) OR (y)".
            builder.Append( this.conditions[i].FormatCondition( right ) );
            builder.Append( ')' );
        }

        return builder.ToString();
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();

        for ( int i = 0; i < this.conditions.Length; i++ )
        {
            if (i > 0)
            {
                builder.Append( " OR " );
            }

            builder.Append( '(' );
            builder.Append( this.conditions[i].ToString() );
            builder.Append( ')' );
        }

        return builder.ToString();
    }
}

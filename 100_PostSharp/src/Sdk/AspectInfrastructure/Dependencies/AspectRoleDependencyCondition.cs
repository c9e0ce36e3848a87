/*
 * A dependency condition that holds when the right-hand object declares a
 * ProvideAspectRoleDependency for the configured role. The role names are compared ordinally and
 * ignoring case, so "Caching" matches "caching". The left object plays no part.
 */
using System;
using System.Globalization;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies;

public sealed class AspectRoleDependencyCondition : AspectDependencyCondition
{
    private readonly string role;

    public AspectRoleDependencyCondition( string role ) 
    { 
        this.role = role; 
    }

    public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
    {
        // A null Dependencies list counts as no match rather than throwing.
        if (right.Dependencies != null)
        {
            for (int i = 0; i < right.Dependencies.Count; i++)
            {
                // Entries of any other dependency type are skipped by the `as` cast.
                ProvideAspectRoleDependency providesRole = right.Dependencies[i] as ProvideAspectRoleDependency;
                if (providesRole != null
                    && string.Equals(providesRole.Role, this.role, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        
        // Reached when the list is empty or no entry provides the role.
        return false;
    }
    
    public override string FormatCondition(IAspectDependencyObject right)
    {
        return string.Format( CultureInfo.InvariantCulture, "provides the role '{0}'", this.role );
    }
    
    public override string ToString()
    {
        return "Role=" + this.role;
    }
}

/*
 * A dependency declaring that its owner provides a named role. AspectRoleDependencyCondition
 * matches this role case-insensitively.
 */
using System.Globalization;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies;

public class ProvideAspectRoleDependency : AspectDependency
{
    public ProvideAspectRoleDependency( string role )
    {
        this.Role = role;
    }
    
    /// <summary>
    /// Set only in the constructor.
    /// </summary>
    public string Role { get; private set; }

    public override string ToString()
    {
        return string.Format( CultureInfo.InvariantCulture, "Provide Role={0}", this.Role );
    }
}

/*
 * Matches a pair when the right-hand object declares a ProvideAspectRoleDependency whose role
 * equals the configured role, ignoring case; the left object plays no part.
 */
using System;

namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public sealed class AspectRoleDependencyCondition : AspectDependencyCondition
    {
        private readonly string role;

      #region Constructors

      public AspectRoleDependencyCondition( string role )
      {
        this.role = role;
      }

      #endregion

      #region Overrides of AspectDependencyCondition

      public override bool Match( IAspectDependencyObject left, IAspectDependencyObject right )
      {
        // Determines if the right object provides the specified role.
        if (right.Dependencies != null)
        {
          // Scans every dependency of the right object; a null Dependencies collection means no
          // role is provided and the match fails.
          foreach (AspectDependency dependency in right.Dependencies)
          {
            ProvideAspectRoleDependency provideRole = dependency as ProvideAspectRoleDependency;
            if (provideRole != null)
            {
              // Ordinal, case-insensitive comparison: a required role "Caching" matches a provided
              // role "caching".
              if (string.Equals(provideRole.Role, this.role, StringComparison.OrdinalIgnoreCase))
              {
                // We found that the right object provides the specified role.
                return true;
              }
            }
          }
        }

        // Default: no match.
        return false;
      }


      public override string FormatCondition( IAspectDependencyObject right )
      {
      return string.Format("provides the role '{0}'", this.role);
      }

      public override string ToString()
      {
            return "Role=" + this.role;
      }

      #endregion
    }
}

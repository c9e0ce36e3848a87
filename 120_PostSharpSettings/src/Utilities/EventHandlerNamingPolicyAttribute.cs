using System;
using System.Reflection;

using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Enforces that event handlers are well named.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    [MulticastAttributeUsage( MulticastTargets.Method )]
    public sealed class EventHandlerNamingPolicyAttribute : ScalarConstraint
    {
        public override bool ValidateConstraint( object target )
        {
            var method = (MethodInfo) target;

            // Ignore interface
            if ( method.DeclaringType.IsInterface ) return false;

            // Ignore special name methods (getters, setters, explicit interface method implementation, etc.)
            if ( method.IsSpecialName ) return false;

            // Ignore generated methods
            if ( method.IsGenerated() ) return false;

            // Only methods not implementing any interface
            if ( method.ImplementsAnyInterface() ) return false;

            return true;
        }

        public override void ValidateCode( object target )
        {
            var method = (MethodInfo) target;

            if ( method.Name.Contains( "_" ) && !method.DeclaringType.FullName.StartsWith( "System." ) )
            {
                Message.Write( method, SeverityType.Error, "MY026", "Event handler name of '{0}.{1}' should start with 'On' and shouldn't contain underscore.", method.DeclaringType.FullName, method.Name );
            }
        }
    }
}

/*
 * Applies the shared entry-point check, through assembly-level multicasting to private and
 * protected instance methods, to those whose names begin with "On" followed by an uppercase
 * letter. ValidateConstraint filters out abstract methods, static classes and aspect types.
 * ValidateCode passes the remaining methods to one static EntryPointValidator reporting MY020.
 * NotEventHandlerAttribute is added to both allowed sets, so marking a method with it satisfies
 * the check.
 */
using System;
using System.Reflection;

using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Enforces [Reader] or [EntryPoint] or [ExplicitlySynchronized] on methods named "On*" in reader-writer-synchronized and other types, respectively.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    [MulticastAttributeUsage( MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Instance | MulticastAttributes.Private | MulticastAttributes.Protected )]
    public sealed class PrivateOrProtectedEventHandlerIsEntryPointPolicyAttribute : ScalarConstraint
    {
        private static readonly EntryPointValidator validator = new( "MY020",
            "The method {0} must be marked with {1} because it is a private or protected event handler. If the method is not an event handler, change the name so it doesn't begin with \"On\" or mark it with NotEventHandlerAttribute.",
            typeof( NotEventHandlerAttribute ) );

        public PrivateOrProtectedEventHandlerIsEntryPointPolicyAttribute()
        {
            // Member-name filter for multicasting; ValidateConstraint derives the prefix "On" from
            // it by trimming the trailing asterisk.
            this.AttributeTargetMembers = "On*";
        }

        public override bool ValidateConstraint( object target )
        {
            MethodInfo method = (MethodInfo) target;

            if ( method.IsAbstract ) return false;
            if ( !method.Name.StartsWith( this.AttributeTargetMembers.TrimEnd( '*' ) ) ) return false;

            var declaringType = method.DeclaringType;
            // Abstract and sealed together is how static classes appear in metadata.
            if ( declaringType.IsAbstract && declaringType.IsSealed ) return false;

            if ( typeof(Aspects.IAspect).IsAssignableFrom( declaringType ) ) return false;

            // For "OnClick" the character at index 2 is 'C' and the method is checked; for "Once"
            // it is 'c' and the method is skipped.
            if ( !Char.IsUpper( method.Name[this.AttributeTargetMembers.TrimEnd( '*' ).Length] ) ) return false;

            return true;
        }

        public override void ValidateCode( object target )
        {
            MethodInfo method = (MethodInfo) target;
            validator.Validate( method );
        }
    }

    [AttributeUsage( AttributeTargets.Method, Inherited = true )]
    public sealed class NotEventHandlerAttribute : Attribute { }
}

/*
 * Treats private or protected instance methods whose names start with "On" plus an uppercase
 * letter as event handlers, and requires each of them to carry an entry-point attribute.
 * ValidateConstraint drops abstract methods, methods of static classes, methods of aspect types
 * and names like "Once". ValidateCode passes the rest to a shared EntryPointValidator that also
 * accepts NotEventHandlerAttribute.
 */
using PostSharp.Aspects;
using PostSharp.Constraints;
using System;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Settings.Utilities
{
	[AttributeUsage(AttributeTargets.Assembly)]
	[MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Private | MulticastAttributes.Protected | MulticastAttributes.Instance)]
    public sealed class PrivateOrProtectedEventHandlerIsEntryPointPolicyAttribute : ScalarConstraint
    {
        /// <summary>
        /// Passing NotEventHandlerAttribute as an extra allowed type lets a method opt out of the
        /// rule by carrying it.
        /// </summary>
        private static readonly EntryPointValidator validator = new EntryPointValidator("MY020", "A private or protected event handler has to be marked with {0}. " +
                                                                                                 "If the method is not an event handler, change the name so it doesn't begin with \"On\" or mark it with NotEventHandlerAttribute.", typeof(NotEventHandlerAttribute));
        public PrivateOrProtectedEventHandlerIsEntryPointPolicyAttribute()
		{
			// "On*" restricts the multicast targets, and it is reused below with the star trimmed,
			// as the prefix "On".
			this.AttributeTargetMembers = "On*";
		}

        public override bool ValidateConstraint(object target)
		{
			var method = (MethodInfo)target;

			if (method.IsAbstract)
			{
				return false;
			}

			if (!method.Name.StartsWith(this.AttributeTargetMembers.TrimEnd('*')))
			{
				return false;
			}

			var type = method.DeclaringType;
			// Static classes are compiled as both abstract and sealed, so this test detects them.
			if (type.IsAbstract && type.IsSealed)
			{
				// Static class, making the event handler a false positive.
				return false;
			}

			if (typeof(IAspect).IsAssignableFrom(type))
			{
				return false;
			}

			// The character after the prefix must be uppercase. "OnClick" passes, "Once" fails at
			// 'c', and a bare "On" fails the length test.
			return method.Name.Length > this.AttributeTargetMembers.TrimEnd('*').Length &&
			       char.IsUpper(method.Name[this.AttributeTargetMembers.TrimEnd('*').Length]);
		}

        public override void ValidateCode(object target)
		{
			var method = (MethodInfo)target;

            validator.Validate(method);
		}
	}
}

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Override event handler name marking methods to be not event handlers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class NotEventHandlerAttribute : Attribute
    {
    }
}

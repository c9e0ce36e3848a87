using PostSharp.Constraints;
using PostSharp.Extensibility;
using System;
using System.Reflection;

namespace PostSharp.Settings.Utilities
{
    /// <summary>
    /// Validates whether a method's name follows a naming convention.
    /// </summary>
	[MulticastAttributeUsage(MulticastTargets.Method)]
	[AttributeUsage(AttributeTargets.Assembly)]
    public sealed class EventHandlerNamingPolicyAttribute  : ScalarConstraint
	{
		public override bool ValidateConstraint(object target)
		{
			MethodInfo method = (MethodInfo)target;

			if (method.DeclaringType.IsInterface)
			{
				return false;
			}

			if (method.IsSpecialName)
			{
				// Property setters and getters and event accessors.
				return false;
			}

            if (method.IsGenerated())
            {
                // Compiler generated method, e.g. in C# 5 async method.
                return false;
            }

			if (method.ImplementsAnyInterface())
			{
				return false;
			}

			return true;
		}

		public override void ValidateCode(object target)
		{
			var method = (MethodInfo)target;

			if (method.Name.Contains("_"))
			{
				Message.Write(method, SeverityType.Error, "MY026", "Event handler name should start with \"On\" and shouldn't contain underscore.");
			}
		}
	}
}

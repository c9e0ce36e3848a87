using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using System;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.Utilities
{
	[AttributeUsage(AttributeTargets.Assembly)]
    [MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Protected | MulticastAttributes.Instance | MulticastAttributes.Virtual)]
    public sealed class PrivateOrProtectedOverrideOfExternalTypeIsEntryPointPolicyAttribute : ScalarConstraint
    {
        private static readonly EntryPointValidator validator = new EntryPointValidator("MY025", "A method overridden from a non-thread-aware type has to be marked with {0}.");

        public override bool ValidateConstraint(object target)
		{
			var overridingMethod = (MethodInfo)target;

			if (overridingMethod.IsAbstract)
			{
				return false;
			}

			var type = overridingMethod.DeclaringType;
			if (typeof(IAspect).IsAssignableFrom(type))
			{
				// Ignore aspects, because the aspect class name gets changed to weaving configuration, which can't be cast from other threads.
				return false;
			}
		    if (typeof(IDynamicallyAdvisableCollection).IsAssignableFrom(type))
		    {
                // Ignore callbacks from collection advises, those are callbacks from modifications of our own state
                // and therefore thread-safe.
                return false;
            }

            var overriddenMethod = overridingMethod.GetBaseDefinition();
			var overriddenMethodType = overriddenMethod.DeclaringType;

            if (overridingMethod.IsGenerated())
            {
                // Compiler generated method, e.g. in C# 5 async method.
                return false;
            }

            if (overriddenMethodType == type)
			{
				return false;
			}

			if (overriddenMethodType.GetCustomAttributesOnTarget(ReflectionSearchOptions.IncludeDerivedTypes).Any(a => typeof(IThreadAware).IsAssignableFrom(a.Attribute.GetType())))
			{
				return false;
			}

			return true;
		}

        public override void ValidateCode(object target)
		{
			var method = (MethodInfo)target;

            validator.Validate(method);
		}
	}
}

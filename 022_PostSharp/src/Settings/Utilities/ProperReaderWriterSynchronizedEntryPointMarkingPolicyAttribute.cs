/*
 * Requires public instance methods of types marked ReaderWriterSynchronizedAttribute to carry an
 * entry-point attribute, and reports MY018 otherwise. ValidateConstraint excludes property and
 * event accessors. ValidateCode delegates to a shared EntryPointValidator, which also lets types
 * marked ExplicitlySynchronized pass.
 */
using PostSharp.Constraints;
using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.Utilities
{
	[AttributeUsage(AttributeTargets.Assembly)]
	[MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Public | MulticastAttributes.Instance)]
    public sealed class ProperReaderWriterSynchronizedEntryPointMarkingPolicyAttribute : ScalarConstraint
    {
        /// <summary>
        /// No extra attribute types are passed, so only the validator's default sets are accepted.
        /// </summary>
        private static readonly EntryPointValidator validator = new EntryPointValidator("MY018", "Public methods of reader-writer-synchronized classes have to be marked with {0}.");

        public override bool ValidateConstraint(object target)
        {
			var method = (MethodInfo)target;

            // Only consider reader-writer-synchronized classes.
	        if (!method.DeclaringType.IsDefined(typeof(ReaderWriterSynchronizedAttribute)))
	        {   
                return false;
	        }

            // Don't consider property accessors.
	        if (method.IsPropertyAccessor())
	        {
                return false;
	        }

            // Don't consider event accessors.
            if (method.IsEventAccessor())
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

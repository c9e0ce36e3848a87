/*
 * Checks at build time where Child, Parent or Reference attributes are placed. A property must be
 * automatic and non-static, and a field must be non-static. These placement checks report a
 * diagnostic and reject the target. The check that the declaring type carries the Aggregatable
 * aspect is deferred until aspect discovery completes, and then it only warns.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System;
using System.Reflection;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Abstract base class for <see cref="ChildAttribute"/>, <see cref="ParentAttribute"/> and <see cref="ReferenceAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public abstract class MemberRelationshipAttribute : Attribute, IValidableAnnotation
    {
        /// <summary>
        /// The internal constructor keeps derived attributes within this assembly.
        /// </summary>
        internal MemberRelationshipAttribute()
        {
        }

        public bool CompileTimeValidate(object target)
        {
            var property = target as PropertyInfo;
            var field = target as FieldInfo;

            // A non-automatic property is reported as an error, and a static member only as a
            // warning, but both make validation return false.
            if (property != null && !property.IsAutomaticProperty())
            {
                CommonMessageSource.Instance.Write(MessageLocation.Of(target), SeverityType.Error,
                              "COM003", this.GetType().Name, property);
                return false;
            }

            if (property != null)
            {
                // The non-public getter is fetched as well. A property with no getter at all is
                // treated as non-static.
                var propertyGetMethod = property.GetGetMethod(true);

                if (propertyGetMethod?.IsStatic ?? false)
                {
                    CommonMessageSource.Instance.Write(MessageLocation.Of(target), SeverityType.Warning,
                                  "COM012", this.GetType().Name, property);

                    return false;
                }
            }

            if (field != null)
            {
                if (field.IsStatic)
                {
                    CommonMessageSource.Instance.Write(MessageLocation.Of(target), SeverityType.Warning,
                                  "COM012", this.GetType().Name, field);

                    return false;
                }
            }

            // The service is requested without being required. When it is absent, the Aggregatable
            // check is skipped and validation still succeeds.
            var as_ = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(false);
            if (as_ != null)
            {
                if (target is MemberInfo)
                {
                    // The handler captures this attribute's type and the member, so the declaring
                    // type is checked only after all aspects are known.
                    as_.AspectDiscoveryCompleted += (_, __) => HasAggregatableParent(this.GetType(), (MemberInfo)target);
                }
            }


            return true;
        }

        internal static void HasAggregatableParent(Type attributeType, MemberInfo target)
        {
            var declaringType = target.DeclaringType;

            if (declaringType != null)
            {
                var hasAspect = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>().HasAspect(declaringType, typeof(AggregatableAttribute));

                if (!hasAspect)
                {
                    CommonMessageSource.Instance.Write(MessageLocation.Of(target), SeverityType.Warning, "COM013", attributeType, target, declaringType);
                }
            }
        }
    }
}

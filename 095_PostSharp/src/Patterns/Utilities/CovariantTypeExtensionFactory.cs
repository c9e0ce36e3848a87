/*
 * A type extension factory whose candidate types for a given type include its base classes and
 * interfaces, not only the type itself.
 */
namespace PostSharp.Patterns.Utilities
{
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Reflection;
    using PostSharp.Patterns.Utilities;
    using System;
    using System.Collections.Generic;

    class CovariantTypeExtensionFactory<T> : TypeExtensionFactory<T> where T : class
    {
        public CovariantTypeExtensionFactory(Type genericInterfaceType, Type converterType, Type roleType, LogSource logger)
            : base(genericInterfaceType, converterType, roleType, logger)
        {
        }

        /// <summary>
        /// Yields, in order: the type, each base class up the chain except object, every interface
        /// the type implements, and object last. For a class deriving directly from object, the
        /// base loop yields nothing.
        /// </summary>
        protected override IEnumerable<Type> GetAssignableTypes(Type type)
        {
            yield return type;

            Type baseType = type.GetBaseType();
            while (baseType != null && baseType != typeof(object))
            {
                yield return baseType;
                baseType = baseType.GetBaseType();
            }

            foreach (var @interface in type.GetInterfaces())
            {
                yield return @interface;
            }

            yield return typeof(object);
        }
    }
}

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PostSharp.Patterns.Contracts;
using System.Windows;

namespace PostSharp.Patterns.Xaml
{
    /// <summary>
    /// Provides methods for the <see cref="DependencyProperty"/> class.
    /// </summary>
    public static class DependencyPropertyServices
    {
        /// <summary>
        /// Retrieves a <see cref="DependencyProperty"/> from its type and its name.
        /// </summary>
        /// <param name="propertyName">The name of the dependency property.</param>
        /// <param name="type">The type declaring the dependency property.</param>
        /// <remarks>
        /// This method is necessary for properties defined with aspect <see cref="DependencyPropertyAttribute"/>.
        /// For other properties (properties defined manually), this method is still supported but may also be replaced
        /// by the call to the static GetProperty method of the dependency property.
        /// </remarks>
        public static DependencyProperty GetDependencyProperty(
            [Required] Type type, [Required] string propertyName)
        {
            return DependencyPropertyBaseAttribute.GetProperty(type, propertyName);
        }

        /// <summary>
        /// Retrieves a <see cref="DependencyProperty"/> using an expression of a z property.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="expression">Expression property illustrating the dependency property  (e.g. ShowCount => C:Type/P:ShowCount).</param>
        /// <returns>The <see cref="DependencyProperty"/>.</returns>
        /// <exception cref="InvalidOperationException"><paramref name="expression" /> is invalid.</exception>
        public static DependencyProperty GetDependencyProperty<T>([Required] Expression<Func<T>> expression)
        {
            return GetDependencyProperty((LambdaExpression) expression);
        }


        /// <summary>
        /// Retrieves a <see cref="DependencyProperty"/> using an expression of a z property.
        /// </summary>
        /// <typeparam name="TClass">Type declaring the property.</typeparam>
        /// <typeparam name="TProperty">Type of the value.</typeparam>
        /// <param name="expression">Expression property illustrating the dependency property  (e.g. ShowCount => C:Type/P:ShowCount).</param>
        /// <returns>The <see cref="DependencyProperty"/>.</returns>
        /// <exception cref="InvalidOperationException"><paramref name="expression" /> is invalid.</exception>
        public static DependencyProperty GetDependencyProperty<TClass,TProperty>([Required] Expression<Func<TClass,TProperty>> expression)
        {
            return GetDependencyProperty((LambdaExpression) expression);
        }

        private static DependencyProperty GetDependencyProperty(LambdaExpression expression)
        {
            if (!(expression.Body is MemberExpression memberExpression))
            {
                throw new InvalidOperationException("Only expressions with top-level property access are supported.");
            }

            if (!(memberExpression.Member is PropertyInfo propertyInfo))
            {
                throw new InvalidOperationException("Only expressions with top-level property access are supported.");
            }

            var propertyName = propertyInfo.Name;
            var type = propertyInfo.DeclaringType;

            if (expression.ReturnType.IsGenericType && (!expression.ReturnType.IsGenericTypeDefinition && expression.ReturnType.GetGenericTypeDefinition() == typeof(Attached<>) || expression.ReturnType == typeof(Attached<>)))
            {
                return GetDependencyProperty(type, AttachedPropertyAttribute.GetPropertyName(propertyName));
            }

            return GetDependencyProperty(type, propertyName);
        }
    }
}

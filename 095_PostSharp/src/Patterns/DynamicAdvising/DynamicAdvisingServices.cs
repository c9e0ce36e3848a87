using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using PostSharp.Reflection;


namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Method to help invoking dynamic advice.
    /// </summary>
    [SuppressMessage( "Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass",
        Justification = "SAFETY: Namespace is part of a T4 template text. Changes will be lost." )]
    public static class DynamicAdvisingServices
    {
        /// <summary>
        /// Gets the advised object from an advice object. This method expects that the object is an advice containing
        /// an AdvisedObject property. If it is not, the original object is returned. Use this method if you need to build
        /// an object that looks like the base object rather than a wrapped object.
        /// </summary>
        /// <param name="obj">The object from which to extract the advised object.</param>
        /// <returns>The object extracted from the advice, or the original object if the
        /// original object is not an advice.</returns>
        public static object QueryObject( object obj )
        {
            // Unwraps only one level. An advice whose AdvisedObject is itself an advice yields
            // that inner advice.
            IDynamicInterfaceImplementation block = obj as IDynamicInterfaceImplementation;

            if (block != null)
            {
                return block.AdvisedObject;
            }
            else
            {
                return obj;
            }
        }

        /// <summary>
        /// Queries a given wrapped object for a given interface.
        /// </summary>
        /// <typeparam name="T">Interface to query.</typeparam>
        /// <param name="obj">Wrapped object.</param>
        /// <param name="throwing">If <c>true</c>, throws an exception when the interface could not be implemented. Otherwise,
        /// return <c>null</c> when the interface is not implemented. The default is <c>true</c>.</param>
        /// <returns>The implementation of the interface <typeparamref name="T"/>, or <c>null</c> if the object
        /// does not implement the interface <typeparamref name="T"/> and <paramref name="throwing"/> is <c>false</c>.</returns>
        public static T QueryInterface<T>( this object obj, bool throwing = false )
            where T : class
        {
            // Null input throws only when throwing is true. Otherwise null is returned.
            if (obj == null)
            {
                if (throwing)
                {
                    throw new ArgumentNullException(nameof(obj));
                }
                else
                {
                    return null;
                }
            }

            T queried = obj as T;

            // Check if the variable 'obj' itself implements the requested interface.
            if (queried != null)
            {
                return queried;
            }

            // The variable 'obj' is an instance of a class implementing an advice.
            IDynamicInterfaceImplementation block = obj as IDynamicInterfaceImplementation;

            // An advice forwards the query to the object it advises. The comparison with obj stops
            // an advice that advises itself from recursing without end.
            if (block != null && block.AdvisedObject != obj)
            {
                return QueryInterface<T>( block.AdvisedObject, throwing );
            }

            // Query the interface with the aggregatable implementation.
            IQueryInterface provideInterface = obj as IQueryInterface;

            // Actually call QueryInterface.
            if (provideInterface != null)
            {
                queried = provideInterface.QueryInterface<T>();

                if (queried != null)
                {
                    // A result other than obj itself must be an IDynamicInterfaceImplementation,
                    // so QueryObject can map it back to the advised object. Any other result
                    // throws InvalidCastException even when throwing is false.
                    if (!ReferenceEquals(queried, obj) && !(queried is IDynamicInterfaceImplementation))
                    {
                        throw new InvalidCastException(
                            string.Format( System.Globalization.CultureInfo.InvariantCulture

                                , "The {0} class should implement the IDynamicInterfaceImplementation interface."
                                , new object[] { queried.GetType() } ) );
                    }
                    else
                    {
                        return queried;
                    }
                }
            }

            // Reached when neither obj nor any of its advices supplies T.
            if (throwing)
            {
                throw new InvalidCastException(
                    string.Format( System.Globalization.CultureInfo.InvariantCulture, "QueryInterface cannot cast {0} to {1}."
                        , new object[] { obj.GetType(), typeof(T) } ) );
            }
            else
            {
                return null;
            }
        }
    }
}

/*
 * Finds the single method of a given name in a collection that satisfies a predicate, failing on
 * ambiguity and, unless the binding options allow otherwise, on absence.
 */
using System;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public static class MethodCollectionExtensions
    {
        public static IMethod GetMethod(this IMethodCollection collection, String name, BindingOptions bindingOptions, Predicate<IMethod> predicate)
        {
            MethodDefDeclaration method = null;

            foreach (MethodDefDeclaration constructor in collection.GetByName( name ))
            {
                if (predicate( constructor ))
                {
                    // A second match makes the lookup ambiguous, so it throws instead of picking
                    // one.
                    if (method != null)
                    {
                        throw new AmbiguousMatchException();
                    }
                    else
                    {
                        method = constructor;
                    }
                }
            }

            // With DontThrowException set, no match returns null instead of throwing.
            if (method == null && (bindingOptions & BindingOptions.DontThrowException) == 0)
                throw new BindingException( String.Format( "Cannot find a method '{0}' that matches the predicate in scope '{1}'.", name, collection.Parent ) );

            return method;
        }
    }
}

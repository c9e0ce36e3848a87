using System.Reflection;

using System;

using PostSharp.Sdk.CodeModel.Collections;

using Assembly = PostSharp.Sdk.CodeModel.AssemblyRefDeclaration;

namespace PostSharp.Sdk.CodeModel
{
    public static class MethodCollectionExtensions
    {
        /// <summary>
        /// Gets the method with a name and that satisfies a predicate.
        /// </summary>
        /// <param name="collection">Collection of methods.</param>
        /// <param name="name">Name method to search.</param>
        /// <param name="bindingOptions">Method binding.</param>
        /// <param name="predicate">Predicate the searched method should satisfy.</param>
        /// <returns>Method in collection that matches the name and satisfies predicate criteria.</returns>
        /// <remarks>
        /// The method provides the similar capabilities of <see cref="Type.GetMethod(string, BindingFlags, Binder, CallingConventions, Type[], ParameterModifier[])"/> method in reflection.
        /// This enables to search a method in collection for custom criteria besides the name of method.
        /// </remarks>
        /// <exception cref="AmbiguousMatchException">The method found more than once the method that satisfies the predicate.</exception>
        public static IMethod GetMethod(this IMethodCollection collection, string name, BindingOptions bindingOptions, Predicate<IMethod> predicate)
        {
            // NOTE: Although this method overlaps the goal of IMethodCollection.GetByName method, the method was created to enable
            //       search methods in collection beside the name which is the only criteria provided by GetByName.

            MethodDefDeclaration methodFound = null;

            foreach (MethodDefDeclaration candidate in collection.GetByName(name))
            {
                if (predicate(candidate))
                {
                    if (methodFound == null)
                    {
                        methodFound = candidate;
                    }
                    else
                    {
                        throw new AmbiguousMatchException();
                    }
                }
            }

            if (methodFound == null && (bindingOptions & BindingOptions.DontThrowException) == 0)
            {
                throw new BindingException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Cannot find a method '{0}' that matches the predicate in scope '{1}'.", name, collection.Parent));
            }

            return methodFound;
        }
    }
}

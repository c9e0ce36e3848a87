/*
 * Adds exception-handler aspects to methods marked with any of the given attribute types, searched
 * across the whole assembly rather than through the target element. A static set remembers every
 * method already handled. Because of it, a method carrying several listed attributes, or matched
 * by several instances of this policy, gets a single handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Reflection;

namespace PostSharp.Settings.ErrorHandling
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    [LinesOfCodeAvoided(0)]
    [OnExceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    public class AddExceptionHandlerToMarkedMethodPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// The set is static, so it is shared by every instance of the policy. That is what lets
        /// the multiple assembly attributes that AllowMultiple permits avoid adding a handler twice
        /// to the same method.
        /// </summary>
        private static readonly HashSet<MethodInfo> processedMethods = new();

        public AddExceptionHandlerToMarkedMethodPolicy(bool includePublicMethods, params Type[] attributeTypes)
        {
            this.IncludePublicMethods = includePublicMethods;
            this.AttributeTypes = attributeTypes;
        }

        public bool IncludePublicMethods { get; }

        public Type[] AttributeTypes { get; }

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            // The targetElement argument is not used. Matches come from reflection over each
            // listed attribute type, and a method with two listed attributes appears twice here.
            var customAttributes = this.AttributeTypes.SelectMany(ReflectionSearch.GetCustomAttributesOfType).ToList();

            foreach (var attribute in customAttributes)
            {
                if (attribute.Target is MethodInfo method)
                {
                    // When false, only non-public methods qualify, including private, internal and
                    // protected ones.
                    if (this.IncludePublicMethods || !method.IsPublic)
                    {
                        // Add returns false for a method already seen, and the && short-circuits
                        // on it. A method is also recorded when no aspect could be created for it,
                        // so it is never tried again.
                        if (processedMethods.Add(method) &&
                            ExceptionHandlerHelper.TryCreateExceptionHandlerInstance(method, false, out var aspect))
                        {
                            yield return aspect;
                        }
                    }
                }
            }
        }
    }
}

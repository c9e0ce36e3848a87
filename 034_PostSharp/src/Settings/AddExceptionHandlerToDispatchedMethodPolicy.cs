/*
 * An assembly-level aspect provider that runs at build time. It finds every element carrying one
 * of the attribute types given to the constructor, and supplies an ExceptionHandlerAttribute
 * aspect to each one that is not an abstract method. If a target already carries
 * ExceptionHandlerAttribute itself, it reports build error HQ001 instead of adding a second
 * handler.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PostSharp.Settings
{
    [AttributeUsage(AttributeTargets.Assembly)]
    [Serializable]
    [AspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [OnExceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [LinesOfCodeAvoided(0)]
    public class AddExceptionHandlerToDispatchedMethodPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Attribute types whose targets receive the handler; the constructor stores them exactly
        /// as passed.
        /// </summary>
        public Type[] AttributeTypes { get; }

        public AddExceptionHandlerToDispatchedMethodPolicy(params Type[] attributeTypes)
        {
            AttributeTypes = attributeTypes;
        }
        #region IAspectProvider Members

        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            // Flattens the matches for all configured types into a single list. An empty
            // AttributeTypes array yields no aspects.
            List<CustomAttributeInstance> attributes = AttributeTypes.SelectMany(ReflectionSearch.GetCustomAttributesOfType).ToList();
            foreach ( CustomAttributeInstance attributeInstance in attributes )
            {
                MethodInfo methodInfo = attributeInstance.Target as MethodInfo;
                // Targets that are not methods pass this check, as do concrete methods; abstract
                // methods have no body to wrap and are skipped.
                if ( methodInfo is null || !methodInfo.IsAbstract)
                {
                    if (ReflectionSearch.GetCustomAttributesOnTarget(attributeInstance.Target)
                        .Any(x => x.Attribute.GetType().IsEquivalentTo(typeof(ExceptionHandlerAttribute))))
                    {
                        Message.Write(
                            MessageLocation.Of(attributeInstance.Target),
                            SeverityType.Error, "HQ001",
                            "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute.");
                    }
                    else
                    {
                        // Yields lazily, so an error for one target does not stop aspects from
                        // being supplied to the others.
                        yield return new AspectInstance(attributeInstance.Target,
                            new ObjectConstruction(typeof(ExceptionHandlerAttribute)));
                    }
                }
            }
        }

        #endregion
    }
}

/*
 * Build-time aspect that adds ExceptionHandlerAttribute to every element marked with
 * DispatchedAttribute or BackgroundAttribute. Where ExceptionHandlerAttribute is already applied
 * by hand, it emits error HQ001 instead.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PostSharp.Settings
{
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly)]
    [LinesOfCodeAvoided(0)]
    [AspectConfiguration(SerializerType = typeof(PostSharp.Aspects.Serialization.MsilAspectSerializer))]
    [OnExceptionAspectConfiguration(SerializerType = typeof(PostSharp.Aspects.Serialization.MsilAspectSerializer))]
    public class ExceptionHandlingPolicyAttribute : AssemblyLevelAspect, IAspectProvider
    {
        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            // The two searches are combined with Union and materialized with ToArray before the
            // loop starts.
            foreach (CustomAttributeInstance attributeInstance in ReflectionSearch.GetCustomAttributesOfType(typeof(DispatchedAttribute)).Union(ReflectionSearch.GetCustomAttributesOfType(typeof(BackgroundAttribute))).ToArray())
            {
                MethodInfo method = attributeInstance.Target as MethodInfo;
                // Targets that are not methods pass this test as well. Abstract methods are
                // skipped because they have no body to weave.
                if (method == null || !method.IsAbstract)
                {
                    // HQ001 is an error, so the build is flagged rather than adding a second
                    // handler.
                    if (ReflectionSearch.GetCustomAttributesOnTarget(attributeInstance.Target).Any(x => x.Attribute.GetType().IsEquivalentTo(typeof(ExceptionHandlerAttribute))))
                        Message.Write(MessageLocation.Of(attributeInstance.Target), SeverityType.Error, "HQ001", "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute.");
                    else
                        yield return new AspectInstance(attributeInstance.Target, new ObjectConstruction(typeof(ExceptionHandlerAttribute), Array.Empty<object>()), null);
                }
            }
        }
    }
}

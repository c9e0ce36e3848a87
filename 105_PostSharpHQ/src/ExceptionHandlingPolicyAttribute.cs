/*
 * Assembly-level aspect that, at build time, finds every element marked with DispatchedAttribute
 * or BackgroundAttribute and attaches an ExceptionHandlerAttribute aspect to it. Abstract methods
 * are skipped. An element that already carries ExceptionHandlerAttribute gets a build error
 * instead of a second handler.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using System.Linq;
using System.Reflection;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.HQ
{
    [Serializable]
    [AspectConfiguration(SerializerType = typeof (MsilAspectSerializer))]
    [AttributeUsage(AttributeTargets.Assembly)]
    [LinesOfCodeAvoided(0)]
    [OnExceptionAspectConfiguration(SerializerType = typeof (MsilAspectSerializer))]
    public class ExceptionHandlingPolicyAttribute : AssemblyLevelAspect, IAspectProvider
    {
        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            // Targets that are not methods (mi is null) pass the filter. Only abstract methods are
            // dropped, since they have no body to wrap.
            foreach (var method in
                from method in
                    ReflectionSearch.GetCustomAttributesOfType(typeof (DispatchedAttribute))
                    .Union(ReflectionSearch.GetCustomAttributesOfType(typeof (BackgroundAttribute)))
                    .ToArray()
                let mi = method.Target as MethodInfo
                where mi == null || !mi.IsAbstract
                select method.Target)
            {
                bool hasExceptionHandlerAttr = ReflectionSearch.GetCustomAttributesOnTarget(method).Any(x => x.Attribute.GetType().IsEquivalentTo(typeof(ExceptionHandlerAttribute)));
                if (hasExceptionHandlerAttr)
                {
                    // Reports error HQ001 at the target and skips it, so the handler is never
                    // applied on top of a manual one.
                    Message.Write(MessageLocation.Of(method), SeverityType.Error, "HQ001",
                        "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute.");
                    continue;
                }

                // ObjectConstruction with no arguments builds the handler through its
                // parameterless constructor.
                yield return new AspectInstance(method,
                    new ObjectConstruction(typeof (ExceptionHandlerAttribute)));
            }
        }
    }
}

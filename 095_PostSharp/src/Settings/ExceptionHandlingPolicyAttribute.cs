/*
 * At build time, an assembly-level aspect provider finds every element marked with
 * DispatchedAttribute or BackgroundAttribute and adds an ExceptionHandlerAttribute aspect to it.
 * Abstract methods are skipped. A target that already carries ExceptionHandlerAttribute gets build
 * error HQ001 instead of a second aspect.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Settings
{
    /// <summary>
    /// Apply on the assembly level to apply ExceptionHandlerAttribute on all methods marked with
    /// <see cref="DispatchedAttribute"/> or <see cref="BackgroundAttribute"/>.
    /// </summary>
    [Serializable]
    [OnExceptionAspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
    [LinesOfCodeAvoided( 0 )]
    [AspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
    [AttributeUsage( AttributeTargets.Assembly )]
    public class ExceptionHandlingPolicyAttribute : AssemblyLevelAspect, IAspectProvider
    {
        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            // The results are materialized once with ToArray before iterating.
            var allNotApproved = ReflectionSearch.GetCustomAttributesOfType(typeof(DispatchedAttribute)).Union( ReflectionSearch.GetCustomAttributesOfType(typeof(BackgroundAttribute) )).ToArray();
            foreach (var current in allNotApproved)
            {
                var methodTarget = current.Target as System.Reflection.MethodInfo;
                // Targets that are not methods make the cast null and pass through; abstract
                // methods have no body for the aspect to wrap.
                if (methodTarget != null && methodTarget.IsAbstract)
                {
                    continue;
                }

                if (ReflectionSearch.GetCustomAttributesOnTarget(current.Target).Any(x => x.Attribute.GetType().IsEquivalentTo(typeof(ExceptionHandlerAttribute))))
                {
                    // error on duplication
                    Message.Write( MessageLocation.Of( current.Target ), SeverityType.Error, "HQ001", "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute.");
                }
                else
                {
                    // The aspect is created by type via ObjectConstruction, so its default
                    // constructor is used.
                    yield return new AspectInstance(current.Target, new ObjectConstruction( typeof(ExceptionHandlerAttribute)));
                }

            }
        }
    }
}

/*
 * Decides whether a method gets an automatically added ExceptionHandlerAttribute aspect and, if
 * so, builds its AspectInstance. Checks run in order; the first that matches returns false with a
 * null instance: abstract methods, an explicit attribute that is excluded or sets
 * IgnorePerformanceMonitor, some ExplicitlySynchronized property accessors, and any attribute on
 * the target equivalent to ExceptionHandlerAttribute, which also reports error HQ001.
 */
using System;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings
{
    public static class ExceptionHandlerHelper
    {
        public static bool TryCreateExceptionHandlerInstance(MethodInfo targetMethod, bool ignorePerformanceMonitor, out AspectInstance exceptionHandlerInstance)
        {
            // Abstract methods have no body to wrap.
            if (targetMethod.IsAbstract)
            {
                exceptionHandlerInstance = null;
                return false;
            }

            var explicitExceptionHandlerAttribute = targetMethod.GetCustomAttribute<ExceptionHandlerAttribute>();
            if (explicitExceptionHandlerAttribute != null)
            {
                // Either flag lets the explicit attribute take precedence, so no automatic
                // instance is added.
                if (explicitExceptionHandlerAttribute.AttributeExclude || IsExplicitExceptionHandlerAttributeAllowed(explicitExceptionHandlerAttribute))
                {
                    exceptionHandlerInstance = null;
                    return false;
                }
            }

            if (targetMethod.IsPropertyAccessor())
            {
                if (ReflectionSearch.HasCustomAttribute(targetMethod, typeof(ExplicitlySynchronizedAttribute), true))
                {
                    // ExplicitlySynchronized accessors are skipped unless their base definition's
                    // type is external or they implement an external interface; in those cases
                    // they still get the handler.
                    if (!targetMethod.GetBaseDefinition().DeclaringType.IsExternal() && !targetMethod.ImplementsExternalInterface())
                    {
                        exceptionHandlerInstance = null;
                        return false;
                    }
                }
            }

            //Catch attributes that have inherited from ExceptionHandler
            if (ReflectionSearch.GetCustomAttributesOnTarget(targetMethod).Any(x => x.Attribute.GetType().IsEquivalentTo(typeof(ExceptionHandlerAttribute))))
            {
                // An explicit attribute with neither flag set can reach this check, so it is
                // reported as an error.
                Message.Write(MessageLocation.Of(targetMethod), SeverityType.Error, "HQ001", "ExceptionHandler is applied automatically. Please, remove ExceptionHandler attribute.");
                exceptionHandlerInstance = null;
                return false;
            }

            var objectConstruction = new ObjectConstruction(typeof(ExceptionHandlerAttribute) );
            // Without this named argument, the attribute keeps its own default for
            // IgnorePerformanceMonitor.
            if (ignorePerformanceMonitor)
            {
                objectConstruction.NamedArguments.Add("IgnorePerformanceMonitor", true );
            }

            exceptionHandlerInstance = new AspectInstance(targetMethod, objectConstruction);
            return true;
        }

        private static bool IsExplicitExceptionHandlerAttributeAllowed(ExceptionHandlerAttribute explicitExceptionHandlerAttribute)
        {
            return explicitExceptionHandlerAttribute.AttributeExclude || explicitExceptionHandlerAttribute.IgnorePerformanceMonitor;
        }
    }
}

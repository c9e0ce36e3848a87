/*
 * Adds exception-handler aspects to the methods a class uses to implement interfaces whose full
 * name falls under a namespace wildcard given as the attribute argument. The constructor turns the
 * wildcard into a prefix. ProvideAspects then walks the interface maps of each non-interface type
 * and creates one handler per matching method.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Extensibility;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings.ErrorHandling
{
    public sealed class AddExceptionHandlerToInterfaceImplementationsPolicyAttribute : TypeLevelAspect, IAspectProvider
    {
        private readonly string targetInterfaces;

        public AddExceptionHandlerToInterfaceImplementationsPolicyAttribute(string targetInterfaces)
        {
            // Only a trailing ".*" is accepted, and a null argument fails here at EndsWith.
            if (!targetInterfaces.EndsWith(".*"))
            {
                throw new NotImplementedException("Only full names with wild-card in the end are supported.");
            }

            // Only the "*" is dropped and the dot is kept, so "Foo.Bar.*" becomes "Foo.Bar.". That
            // prefix matches Foo.Bar.IService and Foo.Bar.Baz.IX, but not Foo.BarX.IService.
            this.targetInterfaces = targetInterfaces.Substring(0, targetInterfaces.Length - 1);
        }

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            var targetType = (Type) targetElement;

            if (!targetType.IsInterface)
            {
                if (targetType.IsGenerated())
                {
                    yield break;
                }

                foreach (var m in targetType.GetInterfaceMaps(i => (i.Namespace + "." + i.Name).StartsWith(this.targetInterfaces)))
                {
                    foreach (var p in m.TargetMethods)
                    {
                        // Methods inherited from a base class are skipped for this type, and so
                        // are abstract slots with no body.
                        if (p.DeclaringType == targetType && !p.IsAbstract)
                        {
                            if (ExceptionHandlerHelper.TryCreateExceptionHandlerInstance(p, false, out var a))
                            {
                                yield return a;
                            }
                        }
                    }
                }
            }
        }
    }
}

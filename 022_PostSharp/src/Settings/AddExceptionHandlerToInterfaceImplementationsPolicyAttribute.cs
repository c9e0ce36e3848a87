/*
 * Type-level aspect that, for each non-interface type it reaches, emits an exception-handler
 * aspect instance for each method that implements an interface from a given namespace prefix.
 * ExceptionHandlerHelper decides per method whether an instance is created.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Settings.Utilities;

namespace PostSharp.Settings
{
    public sealed class AddExceptionHandlerToInterfaceImplementationsPolicyAttribute : TypeLevelAspect, IAspectProvider
    {
        private readonly string targetInterfaces;

        public AddExceptionHandlerToInterfaceImplementationsPolicyAttribute(string targetInterfaces)
        {
            if ( !targetInterfaces.EndsWith( ".*" ) )
            {
                throw new NotImplementedException( "Only full names with wild-card in the end are supported." );
            }
            
            // Only the trailing '*' is removed, so "My.Api.*" becomes "My.Api."; the kept dot
            // stops "My.ApiX.IFoo" from matching, while "My.Api.Sub.IBar" still matches.
            this.targetInterfaces = targetInterfaces.Substring( 0, targetInterfaces.Length - 1 );
        }

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            Type targetType = (Type) targetElement;

            if ( !targetType.IsInterface )
            {
                if ( targetType.IsGenerated() )
                {
                    yield break;
                }

                foreach (var interfaceMap in targetType.GetInterfaceMaps(i => (i.Namespace + "." + i.Name).StartsWith(this.targetInterfaces)))
                {
                    foreach (var method in interfaceMap.TargetMethods)
                    {
                        // Methods that are abstract or inherited from a base type are skipped, so
                        // only bodies declared on this type receive a handler.
                        if (method.DeclaringType == targetType && !method.IsAbstract)
                        {
                            AspectInstance exceptionHandler;
                            if (ExceptionHandlerHelper.TryCreateExceptionHandlerInstance(method, false,
                                out exceptionHandler))
                            {
                                yield return exceptionHandler;
                            }
                        }
                    }
                }
            }
        }
    }
}

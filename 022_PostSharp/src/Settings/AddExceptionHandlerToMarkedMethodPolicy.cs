/*
 * An assembly-level aspect that, at build time, finds every element carrying one of the given
 * attribute types and asks ExceptionHandlerHelper to build an exception-handler aspect instance
 * for each qualifying method. Non-public methods always qualify, and public ones only when
 * includePublicMethods is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Reflection;

// ReSharper disable once CheckNamespace
namespace PostSharp.Settings
{

    [Serializable]
    [OnExceptionAspectConfiguration( SerializerType = typeof(MsilAspectSerializer) )]
    [AspectConfiguration( SerializerType = typeof(MsilAspectSerializer) )]
    [LinesOfCodeAvoided( 0 )]
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
    public class AddExceptionHandlerToMarkedMethodPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Static, so it is shared by every instance of this policy in the build. Because of it, a
        /// method matched by several attribute types or by several policy attributes gets at most
        /// one handler.
        /// </summary>
        private static readonly HashSet<MethodInfo> processedMethods = new HashSet<MethodInfo>();

        public bool IncludePublicMethods { get; }

        public Type[] AttributeTypes { get; }

        public AddExceptionHandlerToMarkedMethodPolicy( bool includePublicMethods, params Type[] attributeTypes )
        {
            this.IncludePublicMethods = includePublicMethods;
            this.AttributeTypes = attributeTypes;
        }

        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            // Gathers the attribute instances of all configured types into one list; non-method
            // targets such as types or fields are dropped by the MethodInfo cast below.
            var instances = AttributeTypes.SelectMany( ReflectionSearch.GetCustomAttributesOfType ).ToList();

            foreach ( var customAttributeInstance in instances )
            {
                var methodInfo = customAttributeInstance.Target as MethodInfo;

                if ( methodInfo != null && ( IncludePublicMethods || !methodInfo.IsPublic ) )
                {
                    // Add runs first, so a method is marked processed even when
                    // TryCreateExceptionHandlerInstance then declines it, and it is not retried
                    // later.
                    if ( processedMethods.Add( methodInfo ) && ExceptionHandlerHelper.TryCreateExceptionHandlerInstance( methodInfo, false, out var exceptionHandlerAspectInstance ) )
                    {
                        yield return exceptionHandlerAspectInstance;
                    }
                }
            }
        }
    }
}

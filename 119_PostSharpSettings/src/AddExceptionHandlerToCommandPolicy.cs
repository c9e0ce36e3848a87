/*
 * Runs at build time as an assembly-wide aspect provider that adds exception handling to the
 * methods behind WPF command properties. For each property marked with CommandAttribute, it strips
 * the "Command" suffix from the property name to get the execute method's name. It then looks that
 * method up on the declaring type and asks ExceptionHandlerHelper for an exception-handler aspect
 * instance to apply to it. A property whose name lacks the suffix raises build error HQ002, and a
 * method that cannot be found raises HQ003.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using PostSharp.Settings.ErrorHandling;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Settings
{
    [AspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
    [LinesOfCodeAvoided( 0 )]
    [OnExceptionAspectConfiguration( SerializerType = typeof( MsilAspectSerializer ) )]
    [AttributeUsage( AttributeTargets.Assembly )]
    [Serializable]
    public class AddExceptionHandlerToCommandPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// The required property-name ending, whose length is also cut off to derive the execute
        /// method name.
        /// </summary>
        private const string commandPropertyNameSuffix = "Command";

        /// <summary>
        /// The result is produced lazily through yield, so searching and error reporting happen
        /// while PostSharp enumerates it; targetElement is not read.
        /// </summary>
        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            // We need to search for all commands.
            CustomAttributeInstance[] commandAttributeInstances = ReflectionSearch.GetCustomAttributesOfType( typeof(CommandAttribute) );

            foreach ( CustomAttributeInstance commandAttributeInstance in commandAttributeInstances )
            {
                // The cast throws if a CommandAttribute target is anything other than a property.
                PropertyInfo commandProperty = (PropertyInfo) commandAttributeInstance.Target;

                if ( !commandProperty.Name.EndsWith( commandPropertyNameSuffix ) )
                {
                    // Fix the policy condition to support another suffix.
                    Message.Write( MessageLocation.Of( commandAttributeInstance.Target ), SeverityType.Error, "HQ002",
                                   "Command property names should end with \"{0}\".", commandPropertyNameSuffix );
                    // A property without the suffix yields no aspect.
                    continue;
                }

                // For example, "SaveCommand" has length 11 and the suffix has length 7, so the
                // first 4 characters give "Save".
                string executeMethodName = commandProperty.Name.Substring( 0, commandProperty.Name.Length - commandPropertyNameSuffix.Length );

                // The lookup covers public and non-public, instance and static methods, but only
                // by name.
                MethodInfo executeMethod = commandProperty.DeclaringType.GetMethod( executeMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static );

                if ( executeMethod == null )
                {
                    Message.Write( MessageLocation.Of( commandAttributeInstance.Target ), SeverityType.Error, "HQ003",
                                   "Cannot find method \"{0}\" for command property \"{1}\".", executeMethodName, commandProperty.Name );
                }

                // An aspect is yielded only when the helper reports success.
                if ( ExceptionHandlerHelper.TryCreateExceptionHandlerInstance( executeMethod, true, out AspectInstance aspectInstance ) )
                {
                    yield return aspectInstance;
                }
            }
        }
    }
}

/*
 * An assembly-level aspect provider that, at build time, finds every property marked with
 * CommandAttribute. For each one, it tries to attach an exception handler aspect to the method
 * whose name is the property name without its Command suffix. Misnamed properties and methods that
 * cannot be found are reported as build warnings.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Settings.UI
{
    [Serializable]
    [AttributeUsage( AttributeTargets.Assembly )]
    public class AddExceptionHandlerToCommandPolicy : AssemblyLevelAspect, IAspectProvider
    {
        private const string commandPropertyNameSuffix = "Command";

        public IEnumerable<AspectInstance> ProvideAspects( object targetElement )
        {
            // Find all command-type properties.
            var commandProperties = ReflectionSearch.GetCustomAttributesOfType( (typeof(CommandAttribute)) );
            foreach ( var commandPropertyInstance in commandProperties )
            {
                var commandProperty = (PropertyInfo) commandPropertyInstance.Target;
                // Properties whose names lack the suffix get warning HQ002 and are skipped, since
                // no method name can be derived from them.
                if ( !commandProperty.Name.EndsWith( commandPropertyNameSuffix ) )
                {
                    Message.Write(
                        MessageLocation.Of(commandPropertyInstance.Target),
                        SeverityType.Warning,
                        "HQ002",
                        "Command property names should end with \"{0}\".", commandPropertyNameSuffix );

                    continue;
                }

                // Strips the suffix to derive the method name; for example, SaveCommand gives
                // Save. The lookup covers public and non-public, static and instance methods of
                // the declaring type.
                var delegateMethodName = commandProperty.Name.Substring( 0, commandProperty.Name.Length - commandPropertyNameSuffix.Length );
                var method = commandProperty.DeclaringType.GetMethod( delegateMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance );
                if ( method == null )
                {
                    Message.Write(
                        MessageLocation.Of( commandPropertyInstance.Target ),
                        SeverityType.Warning,
                        "HQ003",
                        "Cannot find method \"{0}\" for command property \"{1}\".",
                        delegateMethodName,
                        commandProperty.Name );

                }

                // An aspect instance is yielded only when the helper reports success.
                if ( ExceptionHandlerHelper.TryCreateExceptionHandlerInstance( method, true, out var aspectInstance ) )
                    yield return aspectInstance;
            }
        }        
    }
}

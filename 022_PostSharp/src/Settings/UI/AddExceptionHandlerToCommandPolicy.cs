/*
 * A build-time, assembly-level aspect provider that attaches exception handling to command
 * methods. It collects every property marked with CommandAttribute and derives a method name from
 * each property name ending in "Command". It looks that method up on the declaring type and asks
 * ExceptionHandlerHelper for an aspect instance to yield. A property whose name lacks the suffix
 * raises error HQ002, and one with no matching method raises HQ003; in both cases the property is
 * skipped and the remaining properties are still processed.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Xaml;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Settings.UI
{
    [Serializable]
    [AspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [OnExceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [AttributeUsage(AttributeTargets.Assembly)]
    [LinesOfCodeAvoided(0)]
    public class AddExceptionHandlerToCommandPolicy : AssemblyLevelAspect, IAspectProvider
    {
        private const string commandPropertyNameSuffix = "Command";

        public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
        {
            var commands = ReflectionSearch.GetCustomAttributesOfType(typeof(CommandAttribute));
            foreach ( var commandProperty in commands )
            {
                // Target is cast to PropertyInfo, so CommandAttribute is expected only on
                // properties.
                var propertyInfo = (PropertyInfo)commandProperty.Target;
                if ( !propertyInfo.Name.EndsWith(commandPropertyNameSuffix ))
                {
                    Message.Write(
                        MessageLocation.Of(commandProperty.Target),
                        SeverityType.Error, "HQ002", "Command property names should end with \"{0}\".",
                        commandPropertyNameSuffix);
                    continue;
                }


                // Strips the suffix to get the method name: a property named SaveCommand, 11
                // characters long, gives Substring(0, 4), which is Save.
                var methodName = propertyInfo.Name.Substring(0, propertyInfo.Name.Length - commandPropertyNameSuffix.Length);
                // Searches instance and static, public and non-public methods of the declaring
                // type, so the method's visibility and staticness do not matter.
                var method = propertyInfo.DeclaringType.GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if ( method == null )
                {
                    Message.Write(
                        MessageLocation.Of(commandProperty.Target),
                        SeverityType.Error, "HQ003", "Cannot find method \"{0}\" for command property \"{1}\".",
                        methodName, propertyInfo.Name);
                    continue;
                }

                AspectInstance aspectInstance;
                // An aspect is yielded only when the helper succeeds; otherwise the property
                // contributes nothing and no message is written here.
                if ( ExceptionHandlerHelper.TryCreateExceptionHandlerInstance(method, addProviderAspect: true,
                        aspectInstance: out aspectInstance) )
                    yield return aspectInstance;
            }
        }
    }
}

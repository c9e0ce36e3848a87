/*
 * Aspect provider that finds each type marked with ExportAttribute and adds an
 * ExceptionHandlerAttribute aspect to every public instance constructor of that type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package.VS16.Utils
{
  public class AddExceptionHandlerToExportedTypesPolicy : Attribute, IAspectProvider, IService
  {
      public IEnumerable<AspectInstance> ProvideAspects(object targetElement)
      {
          // Tracks the types already handled, so a type found through several ExportAttribute
          // usages gets one aspect per constructor, not several.
          var types = new HashSet<Type>();

          foreach ( var attribute in ReflectionSearch.GetCustomAttributesOfType( typeof(ExportAttribute) ) )
          {
              // Export attributes on members other than types are skipped.
              if (attribute.Target is Type target && types.Add(target))
              {
                  foreach ( var constructor in target.GetConstructors(BindingFlags.Instance | BindingFlags.Public) )
                  {
                      yield return new AspectInstance(constructor, new ObjectConstruction(typeof(ExceptionHandlerAttribute)));
                  }
              }
          }
      }
  }
}

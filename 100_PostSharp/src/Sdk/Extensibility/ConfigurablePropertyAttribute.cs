/*
 * Marks a property as configurable; Required stays false unless the bool constructor or the setter
 * changes it.
 */
using System;

namespace PostSharp.Sdk.Extensibility
{
  [AttributeUsage( AttributeTargets.Property )]
  public sealed class ConfigurablePropertyAttribute : Attribute
  {
    public ConfigurablePropertyAttribute()
    {
    }

    public ConfigurablePropertyAttribute( bool required )
    {
      this.Required = required;
    }

    public bool Required { get; set; }
  }
}

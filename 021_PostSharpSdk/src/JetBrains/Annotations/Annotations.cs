using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace JetBrains.Annotations
{
  /// <summary>
  /// When applied to a target attribute, specifies a requirement for any type which is marked 
  /// with the target attribute to implement or inherit specific type or types.
  /// </summary>
  /// <example>
  /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
  /// public class ComponentAttribute : Attribute
  /// {}
  /// [Component] // ComponentAttribute requires implementing IComponent interface
  /// public class MyComponent : IComponent
  /// {}
  /// </example>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  [Conditional("NEVER")]
  sealed class BaseTypeRequiredAttribute : Attribute
  {
    /// <summary>
    /// With [Conditional("NEVER")], uses of this attribute stay in metadata only where NEVER is
    /// defined. It therefore serves analysis tools reading the source, not reflection.
    /// </summary>
    public BaseTypeRequiredAttribute(params Type[] baseTypes)
    {
      BaseTypes = baseTypes;
    }

    /// <summary>
    /// This is the array passed in; with params it may be empty.
    /// </summary>
    public IEnumerable<Type> BaseTypes { get; private set; }
  }

  /// <summary>
  /// Indicates that the marked method is assertion method, i.e. it halts control flow if 
  /// one of the conditions is satisfied. To set the condition, mark one of the parameters with 
  /// <see cref="AssertionConditionAttribute"/> attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  [Conditional("NEVER")]
  sealed class AssertionMethodAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates the condition parameter of the assertion method. The method itself should be
  /// marked by <see cref="AssertionMethodAttribute"/> attribute. The mandatory argument of 
  /// the attribute is the assertion type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  [Conditional("NEVER")]
  sealed class AssertionConditionAttribute : Attribute
  {
    public AssertionConditionAttribute(AssertionConditionType conditionType)
    {
      ConditionType = conditionType;
    }

    /// <summary>
    /// As with the other Conditional("NEVER") attributes here, this value is normally absent at
    /// runtime.
    /// </summary>
    public AssertionConditionType ConditionType { get; private set; }
  }

  /// <summary>
  /// Indicates that the marked method unconditionally terminates control flow execution.
  /// For example, it could unconditionally throw exception
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  sealed class TerminatesProgramAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates that the function argument should be a string literal and match one 
  /// of the parameters of the caller function. For example, ReSharper annotates 
  /// the parameter of <see cref="System.ArgumentNullException"/>
  /// </summary>
  /// <example>
  /// public void Foo(string param) {
  ///   if (param == null) 
  ///     throw new ArgumentNullException("par"); // Warning: Cannot resolve symbol
  /// }
  /// </example>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  [Conditional("NEVER")]
  sealed class InvokerParameterNameAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates that the marked method is "format" method, i.e. accepts format string
  /// for the sequential arguments
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  [Conditional("NEVER")]
  sealed class StringFormatMethodAttribute : Attribute
  {
    /// <param name="formatParameterName">Specifies which parameter of an annotated method should be treated as format-string</param>
    public StringFormatMethodAttribute(string formatParameterName)
    {
      // Must name one of the annotated method's own parameters.
      FormatParameterName = formatParameterName;
    }

    public string FormatParameterName { get; private set; }
  }

  /// <summary>
  /// Indicates that the value to the marked type values set should be treated as localizable, for example displayed in UI.
  /// Setting this value to false tell tools that the string or string-containing type does not contain localizable values.
  /// 
  /// When a program context is localization-required, tools should encourage to localize any given string-valued expression of the program.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true), Conditional("NEVER")]
  sealed class LocalizationRequiredAttribute : Attribute
  {
    public LocalizationRequiredAttribute(bool required)
    {
      Required = required;
    }

    /// <summary>
    /// Unlike the other properties here, this one has a public setter.
    /// </summary>
    public bool Required { get; set; }

    /// <summary>
    /// Two instances are equal exactly when their Required values match.
    /// </summary>
    public override bool Equals(object obj)
    {
      var attribute = obj as LocalizationRequiredAttribute;
      return attribute != null && attribute.Required == Required;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }

}

using System;
using System.Collections.Generic;
using Diagnostics = System.Diagnostics;

namespace JetBrains.Annotations
{
   /// <summary>
   /// Indicates that marked element should be localized or not. 
   /// </summary>
   /// <example><code>
   /// [LocalizationRequiredAttribute(true)]
   /// class Foo {
   ///   string str = "my string"; // Warning: Localizable string
   /// }
   /// </code></example>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class LocalizationRequiredAttribute : Attribute
	{
		/// <summary>
		/// This attribute and the others marked Conditional("NEVER") are dropped from compiled use
		/// sites unless NEVER is defined.
		/// </summary>
		public LocalizationRequiredAttribute(bool required)
		{
			Required = required;
		}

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

   /// <summary>
   /// Indicates that marked method builds string by format pattern and (optional) arguments.
   /// Parameter, which contains format string, should be given in constructor. Format string
   /// should be in <see cref="string.Format(IFormatProvider,string,object[])"/>-like form
   /// </summary>
   /// <example><code>
   /// [StringFormatMethod("message")]
   /// void ShowError(string message, params object[] args) { /* do something */ }
   /// void Foo() {
   ///   ShowError("Failed: {0}"); // Warning: Non-existing argument in format string
   /// }
   /// </code></example>
	[Diagnostics.Conditional("NEVER")]
	[AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	sealed class StringFormatMethodAttribute : Attribute
	{
		/// <summary>
		/// Specifies which parameter of annotated method should be treated as format-string
		/// </summary>
		public StringFormatMethodAttribute(string formatParameterName)
		{
			// The name is stored as given and is never checked against the annotated method's
			// parameters.
			myFormatParameterName = formatParameterName;
		}

		readonly string myFormatParameterName;

		public string FormatParameterName
		{
			get { return myFormatParameterName; }
		}
	}

	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class InvokerParameterNameAttribute : Attribute
	{
	}

   /// <summary>
   /// Indicates that marked method is assertion method, i.e. it halts control flow if
   /// one of the conditions is satisfied. To set the condition, mark one of the parameters with 
   /// <see cref="AssertionConditionAttribute"/> attribute
   /// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class AssertionMethodAttribute : Attribute
	{
	}

   /// <summary>
   /// Indicates the condition parameter of the assertion method. The method itself should be
   /// marked by <see cref="AssertionMethodAttribute"/> attribute. The mandatory argument of
   /// the attribute is the assertion type.
   /// </summary>
   /// <seealso cref="AssertionConditionType"/>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class AssertionConditionAttribute : Attribute
	{
		public AssertionConditionAttribute(AssertionConditionType conditionType)
		{
			// The attribute carries only this value. The parameter it marks is the one the
			// condition applies to.
			myConditionType = conditionType;
		}

		readonly AssertionConditionType myConditionType;

		public AssertionConditionType ConditionType
		{
			get { return myConditionType; }
		}
	}

   /// <summary>
   /// Specifies assertion type. If the assertion method argument satisfies the condition,
   /// then the execution continues. Otherwise, execution is assumed to be halted 
   /// </summary>
	enum AssertionConditionType
	{
      /// <summary>
      /// Marked parameter should be evaluated to true
      /// </summary>
      IS_TRUE = 0,

      /// <summary>
      /// Marked parameter should be evaluated to false
      /// </summary>
      IS_FALSE = 1,

      /// <summary>
      /// Marked parameter should be evaluated to null value
      /// </summary>
      IS_NULL = 2,

      /// <summary>
      /// Marked parameter should be evaluated to not null value
      /// </summary>
      IS_NOT_NULL = 3,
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
   /// Indicates that the value of marked element could be <c>null</c> sometimes, so checking for <c>null</c> is required before its usage
   /// </summary>
   /// <example><code>
   /// [CanBeNull] public object Test() { return null; }
   /// public void UseTest() {
   ///   var p = Test();
   ///   var s = p.ToString(); // Warning: Possible 'System.NullReferenceException'
   /// }
   /// </code></example>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter
		 | AttributeTargets.Delegate,
		 AllowMultiple = false, Inherited = true)]
	sealed class CanBeNullAttribute : Attribute
	{
	}

   /// <summary>
   /// Indicates that the value of marked element could never be <c>null</c>
   /// </summary>
   /// <example><code>
   /// [NotNull] public object Foo() {
   ///   return null; // Warning: Possible 'null' assignment
   /// }
   /// </code></example>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter
		 | AttributeTargets.Delegate,
		 AllowMultiple = false, Inherited = true)]
	sealed class NotNullAttribute : Attribute
	{
	}

	/// <summary>
	/// Unlike TerminatesProgram, CanBeNull and NotNull above, this attribute is
	/// Conditional("NEVER"), so its uses do not remain in compiled metadata.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
		 AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class CannotApplyEqualityOperatorAttribute : Attribute
	{
	}

	/// <summary>
	/// When applied to a target attribute, specifies a requirement for any type which is marked with
	/// the target attribute to implement or inherit specific type or types.
	/// </summary>
	/// <example><code>
	/// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
	/// public class ComponentAttribute : Attribute {}
	/// 
	/// [Component] // ComponentAttribute requires implementing IComponent interface
	/// public class MyComponent : IComponent {}
	/// </code></example>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class BaseTypeRequiredAttribute : Attribute
	{
		/// <summary>
		/// With no arguments, params yields an empty array rather than null. AllowMultiple lets
		/// several requirements stack on one attribute class.
		/// </summary>
		public BaseTypeRequiredAttribute(params Type[] baseTypes)
		{
			myBaseTypes = baseTypes;
		}

		readonly Type[] myBaseTypes;

		public IEnumerable<Type> BaseTypes
		{
			// Exposes the stored array itself rather than a copy.
			get { return myBaseTypes; }
		}
	}

	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
	sealed class UsedImplicitlyAttribute : Attribute
   {
      /// <summary>
      /// Any kind or target left unspecified falls back to Default. The private setters fix both
      /// values at construction.
      /// </summary>
      public UsedImplicitlyAttribute()
         : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
      {
      }

      public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
      {
         UseKindFlags = useKindFlags;
         TargetFlags = targetFlags;
      }

      public UsedImplicitlyAttribute(ImplicitUseKindFlags useKindFlags)
         : this(useKindFlags, ImplicitUseTargetFlags.Default)
      {
      }

      public UsedImplicitlyAttribute(ImplicitUseTargetFlags targetFlags)
         : this(ImplicitUseKindFlags.Default, targetFlags)
      {
      }

      public ImplicitUseKindFlags UseKindFlags { get; private set; }
		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}

	/// <example><code>
	/// [MeansImplicitUse]
	/// public class ControllerAttribute : Attribute {}
	/// 
	/// [Controller] // Class Foo is marked as implicitly used
	/// class Foo {}
	/// </code></example>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	[Diagnostics.Conditional("NEVER")]
   sealed class MeansImplicitUseAttribute : Attribute
   {
      /// <summary>
      /// Follows the same overload pattern as UsedImplicitly, with Default filling any omitted
      /// flag. Per the example, it goes on an attribute class so that types marked with that
      /// attribute count as implicitly used.
      /// </summary>
      public MeansImplicitUseAttribute()
         : this(ImplicitUseKindFlags.Default, ImplicitUseTargetFlags.Default)
      {
      }

      public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
      {
         UseKindFlags = useKindFlags;
         TargetFlags = targetFlags;
      }

      public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags)
         : this(useKindFlags, ImplicitUseTargetFlags.Default)
      {
      }

      public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
         : this(ImplicitUseKindFlags.Default, targetFlags)
      {
      }

      public ImplicitUseKindFlags UseKindFlags { get; private set; }
		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}
}

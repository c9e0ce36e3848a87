using System;

namespace PostSharp.Patterns.Model;

/// <summary>
/// A property to which a custom attribute of this type has been applied is a child aggregable object, but the property
/// setter does not need to to be instrumented with property change notification. Do not use this attribute if you mark the
/// overriding property instead of the overridable one, i.e. if you do
/// <c>
/// [AggregateAllChanges] protected override Foo MyProperty { get; set; }
/// </c>, the getter would be executed and could have bad side effects.
/// </summary>
/// <remarks>
/// This attribute does not work if the property is the implementation of an interface unless the class contains an explicit
/// interface implementation like this:
/// <code>
/// void IFoo.Foo { get { return this.Foo; } set { this.Foo = value; } }
/// </code>
/// </remarks>
[AttributeUsage( AttributeTargets.Property )]
public sealed class AggregateAllChangesAttribute : Attribute { }

using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// A reference, in the code of the assembly being built, from one declaration to another.
    /// </summary>
    public interface ICodeReference
    {
        /// <summary>
        /// Gets the declaration whose code holds the reference.
        /// </summary>
        object ReferencingDeclaration { get; }

        /// <summary>
        /// Gets the declaration that is referred to.
        /// </summary>
        object ReferencedDeclaration { get; }
    }

    /// <summary>
    /// A type deriving from (or implementing) another type.
    /// </summary>
    public sealed class TypeInheritanceCodeReference : ICodeReference
    {
        public TypeInheritanceCodeReference( Type baseType, Type derivedType )
        {
            this.BaseType = baseType;
            this.DerivedType = derivedType;
        }

        public Type BaseType { get; }

        public Type DerivedType { get; }

        object ICodeReference.ReferencingDeclaration => this.DerivedType;

        object ICodeReference.ReferencedDeclaration => this.BaseType;
    }

    /// <summary>
    /// A member (field, property, method parameter...) whose type is a given type.
    /// </summary>
    public sealed class MemberTypeCodeReference : ICodeReference
    {
        public MemberTypeCodeReference( Type memberType, object member )
        {
            this.MemberType = memberType;
            this.Member = member;
        }

        public Type MemberType { get; }

        public object Member { get; }

        object ICodeReference.ReferencingDeclaration => this.Member;

        object ICodeReference.ReferencedDeclaration => this.MemberType;
    }

    /// <summary>
    /// A method whose body uses a declaration (calls a method, reads or writes a field, creates an object...).
    /// </summary>
    public sealed class MethodUsageCodeReference : ICodeReference
    {
        public MethodUsageCodeReference( MethodBase usingMethod, MemberInfo usedDeclaration )
        {
            this.UsingMethod = usingMethod;
            this.UsedDeclaration = usedDeclaration;
        }

        public MethodBase UsingMethod { get; }

        public MemberInfo UsedDeclaration { get; }

        object ICodeReference.ReferencingDeclaration => this.UsingMethod;

        object ICodeReference.ReferencedDeclaration => this.UsedDeclaration;
    }

    /// <summary>
    /// A custom attribute (or aspect) applied to an element, directly or by multicasting.
    /// </summary>
    public sealed class CustomAttributeInstance
    {
        public CustomAttributeInstance( object target, Attribute attribute, ObjectConstruction construction )
        {
            this.Target = target;
            this.Attribute = attribute;
            this.Construction = construction;
        }

        /// <summary>
        /// Gets the element to which the attribute is applied.
        /// </summary>
        public object Target { get; }

        /// <summary>
        /// Gets the attribute object, or <c>null</c> when it cannot be built where the search runs.
        /// </summary>
        public Attribute Attribute { get; }

        /// <summary>
        /// Gets how the attribute is built, or <c>null</c> when only the object is known.
        /// </summary>
        public ObjectConstruction Construction { get; }
    }

    /// <summary>
    /// Options of the searches of <see cref="ReflectionSearch"/>.
    /// </summary>
    [Flags]
    public enum ReflectionSearchOptions
    {
        None = 0,

        /// <summary>Also consider the types derived from the given type.</summary>
        IncludeDerivedTypes = 1,

        /// <summary>Also return the element of the given type itself.</summary>
        IncludeTypeElement = 2,

        /// <summary>Also return attributes inherited from base types and overridden members.</summary>
        Inherited = 4,

        /// <summary>Also return the attributes of the base types and overridden members of the target.</summary>
        FlattenHierarchy = 8,

        /// <summary>Don't return the attributes that the target gets from its declaring type.</summary>
        SkipDeclaringType = 0x10
    }
}

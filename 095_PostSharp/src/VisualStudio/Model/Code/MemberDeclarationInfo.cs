/*
 * Models member declarations. An abstract member base takes its parent and assembly from the
 * declaring type, and a second base adds a parameter list. Concrete classes cover methods,
 * constructors and accessors, and the assembly declaration sits at the root of the parent chain.
 * Methods, constructors and accessors all share the "M" XML documentation key prefix, and
 * accessors also pass lines-of-code-avoided counts up to the member they belong to.
 */
using System.Collections.Immutable;


namespace PostSharp.VisualStudio.Model.Code
{
    internal class MethodDeclarationInfo : ParametrizedMemberDeclaration
    {
        public MethodDeclarationInfo(
            DeclarationKind kind,
            string fullName,
            string memberName,
            string interfaceName,
            string[] parameters,
            TypeDeclarationInfo declaringType )
            : base( kind, fullName, memberName, interfaceName, parameters, declaringType )
        {
        }

        protected override string GetXmlDocKeyPrefix()
        {
            // "M" is the XML documentation ID prefix for methods; constructors and accessors
            // inherit it instead of overriding it.
            return "M";
        }
    }

    internal class ConstructorDeclarationInfo : MethodDeclarationInfo
    {
        /// <summary>
        /// Constructors never have an explicit interface name, so null is passed as interfaceName.
        /// </summary>
        public ConstructorDeclarationInfo( string fullName, string memberName, string[] parameters, bool isStatic, TypeDeclarationInfo declaringType )
            : base( DeclarationKind.Constructor, fullName, memberName, null, parameters, declaringType )
        {
            this.IsStatic = isStatic;
        }

        public bool IsStatic { get; private set; }
    }

    internal class AccessorDeclarationInfo : MethodDeclarationInfo
    {
        public AccessorDeclarationInfo(
            string fullName,
            string methodName,
            string interfaceName,
            string[] parameters,
            MemberDeclarationInfo parentMember,
            TypeDeclarationInfo declaringType,
            AccessorSemantic semantic )
            : base( DeclarationKind.Accessor, fullName, methodName, interfaceName, parameters, declaringType )
        {
            this.Semantic = semantic;
            this.ParentMember = parentMember;
        }

        public MemberDeclarationInfo ParentMember { get; private set; }

        public AccessorSemantic Semantic { get; private set; }

        /// <summary>
        /// Adds the value to this accessor and then to its parent member, so a getter reporting 3
        /// lines raises the property's total by 3 as well. ParentMember must be set before this is
        /// called.
        /// </summary>
        public override void IncrementTotalLinesOfCodeAvoided( int value )
        {
            this.TotalLinesOfCodeAvoided += value;
            ((MemberDeclarationInfo) this.ParentMember).IncrementTotalLinesOfCodeAvoided( value );
        }
    }


    internal abstract class ParametrizedMemberDeclaration : MemberDeclarationInfo
    {
        private readonly string[] parameters;
        private static readonly string[] emptyParameterArray = new string[0];

        protected ParametrizedMemberDeclaration(
            DeclarationKind kind,
            string fullName,
            string memberName,
            string interfaceName,
            string[] parameters,
            TypeDeclarationInfo declaringType )
            : base( kind, fullName, memberName, interfaceName, declaringType )
        {
            // The array is kept as given, and GetParameters hands out copies so that callers
            // cannot change it.
            this.parameters = parameters;
        }

        public int ParameterCount
        {
            get
            {
                return this.parameters != null ? this.parameters.Length : 0;
            }
        }

        public string[] GetParameters()
        {
            // A null array counts as no parameters: ParameterCount is 0 and GetParameters returns
            // the shared empty array.
            if ( this.parameters != null )
                return (string[]) this.parameters.Clone();
            return emptyParameterArray;
        }
    }

    internal abstract class MemberDeclarationInfo : DeclarationInfo
    {
        private readonly TypeDeclarationInfo declaringType;

        protected MemberDeclarationInfo(
            DeclarationKind kind,
            string fullName,
            string memberName,
            string interfaceName,
            TypeDeclarationInfo declaringType )
            : base( kind, fullName )
        {
            this.MemberName = memberName;
            this.InterfaceName = interfaceName;
            this.declaringType = declaringType;
        }

        public string MemberName { get; private set; }
        public string InterfaceName { get; private set; }

        internal override AssemblyDeclarationInfo Assembly
        {
            get
            {
                // Resolved through the declaring type, so reading it needs a non-null
                // declaringType.
                return this.declaringType.Assembly;
            }
        }

        /// <summary>
        /// A member's parent is always its declaring type, never a namespace or an assembly.
        /// </summary>
        public override DeclarationInfo Parent
        {
            get
            {
                return this.declaringType;
            }
        }

        public TypeDeclarationInfo DeclaringType
        {
            get { return this.declaringType; }
        }
    }

    public class AssemblyDeclarationInfo : DeclarationInfo
    {
        public AssemblyDeclarationInfo( string name )
            : base( DeclarationKind.Assembly, name )
        {
        }

        /// <summary>
        /// An assembly is its own assembly and has no parent, which ends the chain that members
        /// walk through their declaring types.
        /// </summary>
        internal override AssemblyDeclarationInfo Assembly
        {
            get { return this; }
        }

        public override DeclarationInfo Parent
        {
            get { return null; }
        }

        /// <summary>
        /// The unique id is the full name alone, and GetXmlDocKeyPrefix gives no prefix for an
        /// assembly.
        /// </summary>
        internal override string GetUniqueId()
        {
            return this.FullName;
        }

        protected override string GetXmlDocKeyPrefix()
        {
            return null;
        }
    }
}

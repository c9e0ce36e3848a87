#region Using

using System;
using PostSharp.Reflection;
using PostSharp.Extensibility;
using System.Diagnostics;

#endregion

namespace PostSharp.Constraints
{
    /// <summary>
    /// Constraint applicable only to <c>internal</c> or <c>protected internal</c> types and members and requiring that the type or 
    /// member be accessed only by a type declared by an allowed namespace of by inheritance.
    /// </summary>
    [MulticastAttributeUsage(
      MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Enum | MulticastTargets.Delegate |
      MulticastTargets.Interface | MulticastTargets.Field | MulticastTargets.Method | MulticastTargets.InstanceConstructor,
      TargetMemberAttributes = MulticastAttributes.Internal | MulticastAttributes.InternalOrProtected,
      TargetTypeAttributes = MulticastAttributes.Internal | MulticastAttributes.InternalOrProtected)]
    [Conditional("CHECK_CONSTRAINTS")]
    public sealed class FriendAttribute : ReferentialConstraint
    {
        private string[] friendNamespaces;

        /// <summary>
        /// Initializes a new instance of the <see cref="FriendAttribute"/> class. This constructor is used when applying the
        /// constraint to a scope, and the allowed namespace will be the namespace of the targetted type or declaring type.
        /// </summary>
        public FriendAttribute()
        {
        }
 
        /// <summary>
        /// Initializes a new instance of the <see cref="FriendAttribute"/> class, specifying the allowed friend namespace
        /// using <see cref="Type" />.
        /// </summary>
        /// <param name="friendTypes">Types whose namespace will be allowed to access the annotated type or member.</param>
        public FriendAttribute(params Type[] friendTypes)
        {
            if (friendTypes != null)
            {
                friendNamespaces = new string[friendTypes.Length];

                for (int i = 0; i < friendTypes.Length; i++)
                {
                    // FullName of a nested type contains "+", so the nested type's namespace only
                    // matches if the outer type is passed instead.
                    string name = friendTypes[i].FullName;
                    // A marker type named "NamespaceType" stands for its enclosing namespace:
                    // "X.Y.NamespaceType" is 21 characters, and cutting the 14 characters of
                    // ".NamespaceType" leaves "X.Y".
                    if (name.EndsWith(".NamespaceType"))
                        name = name.Substring(0, name.Length - 14);
                    friendNamespaces[i] = name;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FriendAttribute"/>, specifying the allowed namespace using a string.
        /// </summary>
        /// <param name="friendNamespaces">Names of the namespaces whose types should be granted access to this type or member.</param>
        public FriendAttribute(params string[] friendNamespaces)
        {
            this.friendNamespaces = friendNamespaces;
        }

        /// <summary>
        /// The referenced declaration defaults to the one carried by the code reference.
        /// </summary>
        private void Validate(ICodeReference codeReference, object referencedDeclaration = null)
        {
            if (referencedDeclaration == null)
                referencedDeclaration = codeReference.ReferencedDeclaration;

            // With no namespaces given, the allowed namespace is filled in lazily from the first
            // validated declaration and stored, so later references on this instance reuse it.
            if (this.friendNamespaces == null)
                this.friendNamespaces = new string[] { ReflectionHelper.GetDeclaringType(referencedDeclaration).Namespace };

            // Nested types carry no namespace of their own, so the outermost containing type of
            // the referencing code supplies the namespace tested.
            Type nestedType = ReflectionHelper.GetNestingType(ReflectionHelper.GetDeclaringType(codeReference.ReferencingDeclaration));
            bool ok = false;

            foreach (string friendNamespace in this.friendNamespaces)
            {
                // Types in the global namespace have a null namespace, which matches only a null
                // friend namespace.
                string codeNamespace = nestedType.Namespace;
                // Accepts an exact namespace match or any sub-namespace; appending "." keeps "A.B"
                // from matching "A.BC".
                if (codeNamespace == friendNamespace || (codeNamespace != null && codeNamespace.StartsWith(friendNamespace + ".")))
                {
                    ok = true;
                    break;
                }
            }

            if (!ok)
            {
                // AR0102 is written at the constraint's severity, naming the referenced
                // declaration and the referencing declaration with its kind in lower case.
                ArchitectureMessageSource.Instance.Write(this.Severity, "AR0102",
                    ReflectionHelper.GetReflectionObjectKindName(referencedDeclaration), ReflectionHelper.GetReflectionObjectName(referencedDeclaration),
                    ReflectionHelper.GetReflectionObjectKindName(codeReference.ReferencingDeclaration).ToLowerInvariant(), ReflectionHelper.GetReflectionObjectName(codeReference.ReferencingDeclaration));
            }
        }



        /// <summary>
        /// Validates the one reference to the <paramref name="target"/> member.
        /// </summary>
        /// <param name="target">Reflection object of the target member.</param>
        /// <param name="assembly">Assembly in which the reference occurs.</param>
        [CLSCompliant(false)]
        public override void ValidateConstraint(object target, System.Runtime.InteropServices._Assembly assembly)
        {
            System.Reflection.MemberInfo member = target as System.Reflection.MemberInfo;
            if (member != null)
            {
                // Only types can be inherited or used as a member type, so these two searches
                // apply to types alone.
                Type type = target as Type;
                if ( type != null )
                {
                    foreach( TypeInheritanceCodeReference r in ReflectionSearch.GetDerivedTypes(type, ReflectionSearchOptions.IncludeTypeElement ) )
                    {
                        this.Validate(r);
                    }

                    foreach( MemberTypeCodeReference r in ReflectionSearch.GetMembersOfType(type, ReflectionSearchOptions.IncludeTypeElement ) )
                    {
                        this.Validate(r);
                    }
                }

                // Method usages are checked for every member, types included.
                foreach (MethodUsageCodeReference r in ReflectionSearch.GetMethodsUsingDeclaration(member))
                {
                    this.Validate(r);
                }
            }

            
        }
    }
}

using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;

namespace PostSharp.Constraints {
    /// <summary>
    /// Specifies that the element on which the attribute <see cref="FriendAttribute"/> is applied
    /// can be accessed only by a set of classes (usually in the same namespace).
    /// </summary>
    [MulticastAttributeUsage( MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Enum | MulticastTargets.Delegate |
        MulticastTargets.Interface | MulticastTargets.Field | MulticastTargets.Method | MulticastTargets.InstanceConstructor,
        TargetTypeAttributes = MulticastAttributes.Internal | MulticastAttributes.InternalOrProtected,
        TargetMemberAttributes = MulticastAttributes.Internal | MulticastAttributes.InternalOrProtected )]
    [Conditional( "CHECK_CONSTRAINTS" )]
    public sealed class FriendAttribute : ReferentialConstraint {
        private string[] friendNamespaces;

        /// <summary>
        /// Default constructor. Accessing type must be in the same namespace.
        /// </summary>
        public FriendAttribute() {
        }

        /// <summary>
        /// Specifies that the element can be accessed from types in at least
        /// one of the specified namespaces.
        /// </summary>
        /// <param name="friendTypes">Namespace(s) in which each of the accessing types should be. For each of these namespaces can also be nested namespaces.</param>
        public FriendAttribute( params Type[] friendTypes ) {
            // A null array leaves the list unset, which falls back to the declaring type's own
            // namespace; an empty array allows no namespace at all.
            if ( friendTypes != null ) {
                this.friendNamespaces = new string[ friendTypes.Length ];
                for ( int i = 0; i < friendTypes.Length; i++ ) {
                    string ns = friendTypes[ i ].FullName;
                    if ( ns.EndsWith( ".NamespaceType" ) ) {
                        // 14 is the length of ".NamespaceType"; for "A.B.NamespaceType" this keeps
                        // "A.B", so a marker type can stand for the namespace that holds it.
                        ns = ns.Substring( 0, ns.Length - 14 );
                    }
                    this.friendNamespaces[ i ] = ns;
                }
            }
        }

        /// <summary>
        /// Specifies that the element can be accessed from types in at least
        /// one of given namespaces.
        /// </summary>
        /// <param name="friendNamespaces"> Name of the namespace in which each of the accessing types should be. For each of these namespaces can also be nested namespaces.</param>
        public FriendAttribute( params string[] friendNamespaces ) {
            // Stored as given, so a null array also falls back to the own-namespace default.
            this.friendNamespaces = friendNamespaces;
        }


        /// <summary>
        /// An explicit declaration overrides the one recorded in the reference.
        /// </summary>
        private void Validate( ICodeReference codeReference, object referencedDeclaration = null ) {
            if ( referencedDeclaration == null )
                referencedDeclaration = codeReference.ReferencedDeclaration;
            
            if ( this.friendNamespaces == null ) {
                // Filled lazily from the first validated declaration and kept, so every later
                // check on this attribute instance compares against that same namespace.
                this.friendNamespaces = new string[] { referencedDeclaration.GetDeclaringType().Namespace };
            }

            // Do a validation.
            Type accessingElement = codeReference.ReferencingDeclaration.GetDeclaringType().GetNestingType();
            bool isFriend = false;

            foreach ( string friendNamespace in this.friendNamespaces ) {
                // A type in the global namespace has a null namespace, so it matches only a null
                // friend entry and never reaches StartsWith.
                string accessingNamespace = accessingElement.Namespace;
                // The "." suffix matches nested namespaces but not siblings sharing a prefix:
                // friend "A.B" admits "A.B.C" yet rejects "A.BC".
                if ( accessingNamespace == friendNamespace || accessingNamespace != null && accessingNamespace.StartsWith( friendNamespace + "." ) ) {
                    isFriend = true;
                    break;
                }
            }

            if ( !isFriend ) {
                // Reported with the attribute's configured severity; validation continues for the
                // remaining references.
                ArchitectureMessageSource.Instance.Write( 
                    this.Severity, "AR0102", 
                    referencedDeclaration.GetReflectionObjectKindName(),
                    referencedDeclaration.GetReflectionObjectName(),
                    codeReference.ReferencingDeclaration.GetReflectionObjectKindName().ToLowerInvariant(),
                    codeReference.ReferencingDeclaration.GetReflectionObjectName() );
            }

        }

        

        /// <summary>
        /// Validates specified code, which should be a <see cref="MemberInfo"/>.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="assembly"></param>
        [CLSCompliant( false )]
        public override void ValidateConstraint( object target, System.Runtime.InteropServices._Assembly assembly ) {
            MemberInfo member = target as MemberInfo;

            if (member != null)
            {
                // Only types have derived types and fields or members typed by them; every member,
                // types included, is checked for method usage below.
                Type type = target as Type;

                if (type != null)
                {
                    foreach (TypeInheritanceCodeReference derived in ReflectionSearch.GetDerivedTypes(type, ReflectionSearchOptions.IncludeTypeElement))
                    {
                        this.Validate(derived);
                    }

                    foreach (MemberTypeCodeReference use in ReflectionSearch.GetMembersOfType(type, ReflectionSearchOptions.IncludeTypeElement))
                    {
                        this.Validate(use);
                    }
                }

                foreach (MethodUsageCodeReference use in ReflectionSearch.GetMethodsUsingDeclaration(member))
                {
                    this.Validate(use);
                }
            }
        }
        
    }
}

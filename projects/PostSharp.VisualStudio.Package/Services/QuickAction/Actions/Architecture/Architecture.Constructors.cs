/*
 * Provides the constructors for the architecture-constraint rules and their nested actions. The
 * abstract base fixes the package dependency to DependencySpec.PostSharpLibrary and passes null as
 * the first base argument. Each sealed rule passes only the code elements and visibilities it
 * accepts. Each nested action gives its caption, the full name of the constraint attribute it
 * applies, the Architecture category and a description.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    // Constructors of the architecture-constraint rules (095's rules, on 034's base, which is 095's
    // ArchitectureConstraintRule renamed), which no copy holds: each rule has the one action its PopulateActions gives;
    // the targets, visibilities, captions and descriptions are those of 068's constraint actions, the attributes the
    // constraints of the PostSharp library (PostSharp.Constraints), its package 068's PostSharp30Package (here
    // PostSharpLibrary, as the version resolver reads it).
    public abstract partial class ArchitectureConstraintActionRule
    {
        /// <summary>
        /// Derived rules choose only targets and attribute filters, because this constructor
        /// supplies the null first argument and the PostSharpLibrary dependency for all four rules.
        /// </summary>
        protected ArchitectureConstraintActionRule( MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes )
            : base( null, acceptableTargets, acceptableAttributes, DependencySpec.PostSharpLibrary )
        {
        }
    }

    internal sealed partial class ComponentInternalConstraintActionDiagnostic
    {
        /// <summary>
        /// Accepts any type or member, but with MulticastAttributes.Internal as the attribute
        /// filter, so it is offered only on internal elements.
        /// </summary>
        public ComponentInternalConstraintActionDiagnostic()
            : base( MulticastTargets.AnyType | MulticastTargets.AnyMember, MulticastAttributes.Internal )
        {
        }

        private partial class ComponentInternalConstraintAction
        {
            /// <summary>
            /// The third argument is the full type name of the constraint attribute that the action
            /// adds to the selected element.
            /// </summary>
            public ComponentInternalConstraintAction( QuickActionRule rule )
                : base( rule, "Prohibit use outside of the current namespace", "PostSharp.Constraints.ComponentInternalAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
                this.Description = "Prohibit the use of this element of code outside of its namespace or children namespaces.";
            }
        }
    }

    internal sealed partial class InternalConstraintActionDiagnostic
    {
        /// <summary>
        /// Same targets as the component-internal rule, but it accepts only public elements.
        /// </summary>
        public InternalConstraintActionDiagnostic()
            : base( MulticastTargets.AnyType | MulticastTargets.AnyMember, MulticastAttributes.Public )
        {
        }

        private partial class InternalConstraintAction
        {
            /// <summary>
            /// Applies PostSharp.Constraints.InternalAttribute.
            /// </summary>
            public InternalConstraintAction( QuickActionRule rule )
                : base( rule, "Prohibit use outside of the current project", "PostSharp.Constraints.InternalAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
                this.Description = "Similar to the 'internal' keyword. Use this constraint when an element of code must be public for technical reasons, but should not be used outside of the current project.";
            }
        }
    }

    internal sealed partial class InternalImplementConstraintActionDiagnostic
    {
        /// <summary>
        /// The narrowest rule of the four: only interfaces, and only public ones.
        /// </summary>
        public InternalImplementConstraintActionDiagnostic()
            : base( MulticastTargets.Interface, MulticastAttributes.Public )
        {
        }

        private partial class InternalImplementConstraintAction
        {
            /// <summary>
            /// Applies PostSharp.Constraints.InternalImplementAttribute, which is meant only for
            /// interfaces and matches the rule's Interface target.
            /// </summary>
            public InternalImplementConstraintAction( QuickActionRule rule )
                : base( rule, "Prevents interface implementation in a different assembly", "PostSharp.Constraints.InternalImplementAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
                this.Description = "ReferentialConstraint that, when applied on an interface, prevents it to be implemented in a different assembly. This constraint should be used when the author of an interface does not expect users to implement the interface and wants to reserve the possibility to add new methods to the interface.";
            }
        }
    }

    internal sealed partial class ProtectedConstraintActionDiagnostic
    {
        /// <summary>
        /// Public and Internal are combined as flags, so this rule accepts elements with either
        /// visibility.
        /// </summary>
        public ProtectedConstraintActionDiagnostic()
            : base( MulticastTargets.AnyType | MulticastTargets.AnyMember, MulticastAttributes.Public | MulticastAttributes.Internal )
        {
        }

        private partial class ProtectedConstraintAction
        {
            /// <summary>
            /// Applies PostSharp.Constraints.ProtectedAttribute and, like the other three actions,
            /// sets its category to Architecture.
            /// </summary>
            public ProtectedConstraintAction( QuickActionRule rule )
                : base( rule, "Prohibit use outside of the current class family", "PostSharp.Constraints.ProtectedAttribute" )
            {
                this.Category = QuickActionCategory.Architecture;
                this.Description = "Similar to the 'protected' keyword. Use this constraint when an element of code must be public for technical reasons, but should not be used outside of the current and children classes.";
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Base class for <see cref="QuickActionInstanceState"/> derived from the <see cref="CustomAttribute"/> class.
    /// </summary>
    [ReaderWriterSynchronized]
    public class CustomAttributeQuickActionInstanceState : QuickActionInstanceState
    {
        #region Properties
        /// <summary>
        /// Gets or sets the <see cref="TargetProjects"/>.
        /// </summary>
        [Reference]
        public ImmutableList<Project> TargetProjects { get; set; }
        #endregion
    }
}
namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Various <see cref="IQuickActionInstance"/> extension methods.
    /// </summary>
    public static class QuickActionExtensions
        {

                /// <summary>
        /// Creates sorted quick action instances.
        /// </summary>
        /// <param name="actions">Quick actions.</param>
        /// <param name="context">Quick action context.</param>
        /// <param name="predicate">Filter which instance should be returned.</param>
        /// <returns>The quick action instances for the given context.</returns>
        public static IEnumerable<IQuickActionInstance> CreateInstances(
          this IEnumerable<IQuickAction> actions, 
          QuickActionContext context, 
          Predicate<IQuickActionInstance> predicate = null)
        {
            // Actions that produce no instance for this context are dropped before the predicate
            // runs, so the predicate never sees null.
            return actions.Select(action => action.CreateInstance(context))
              .Where(instance => instance != null && (predicate == null || predicate(instance)))
              .OrderBy(instance => instance, new QuickActionInstanceComparer());
            }
        }
}
namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Class providing methods to compare method attribute flags from PostSharp
    /// and Visual Studio.
    /// </summary>
    public static class MulticastAttributesComparer
    {
        #region Static members

        /// <summary>
        /// Overrides the <paramref name="child"/> <see cref="MulticastAttributes"/> by the <paramref name="parent"/> <see cref="MulticastAttributes"/>
        /// if the <paramref name="child"/> attributes are not specified.
        /// </summary>
        /// <param name="child">Child <see cref="MulticastAttributes"/> to override.</param>
        /// <param name="parent">Parent <see cref="MulticastAttributes"/> to use to override the <paramref name="child"/> attributes.</param>
        /// <returns><see cref="MulticastAttributes"/> where non specified child attributes are inherited from the parent.</returns>
        internal static MulticastAttributes OverrideMulticastAttributes(MulticastAttributes child,
          MulticastAttributes parent = MulticastAttributes.All)
        {
            // Start from the child so every bit it sets is kept unchanged.
            MulticastAttributes attributes = child;

            // Each group is inherited from the parent only when the child sets no bit of it; a
            // child that sets even one bit keeps its own choice for that group. For example, a
            // child with only Public set inherits every group but visibility, and with the default
            // parent of All it gets every bit of those groups.
            if ((child & MulticastAttributes.AnyImplementation) == 0)
        {
                attributes |= parent & MulticastAttributes.AnyImplementation;
            }

            if ((child & MulticastAttributes.AnyScope) == 0)
        {
            attributes |= parent & MulticastAttributes.AnyScope;
            }

            if ((child & MulticastAttributes.AnyVirtuality) == 0)
            {
                attributes |= parent & MulticastAttributes.AnyVirtuality;
            }

            if ((child & MulticastAttributes.AnyAbstraction) == 0)
            {
                attributes |= parent & MulticastAttributes.AnyAbstraction;
            }

            if ((child & MulticastAttributes.AnyVisibility) == 0)
            {
                attributes |= parent & MulticastAttributes.AnyVisibility;
            }

            if ((child & MulticastAttributes.AnyLiterality) == 0)
            {
                attributes |= parent & MulticastAttributes.AnyLiterality;
            }

            if ((child & MulticastAttributes.AnyGeneration) == 0)
            {
                attributes |= parent & MulticastAttributes.AnyGeneration;
            }

            if ((child & MulticastAttributes.AnyParameter) == 0)
        {
                attributes |= parent & MulticastAttributes.AnyParameter;
            }

            return attributes;
            }

        /// <summary>
        /// Converts a <see cref="CodeElement"/> into a corresponding <see cref="MulticastTargets"/>.
        /// </summary>
        /// <param name="codeElement">Element to convert.</param>
        /// <returns>Corresponding <see cref="MulticastTargets"/>.</returns>
        public static MulticastTargets ToMulticastTarget(
          [Required] this CodeElement codeElement)
        {
            // The kind is read through the safe accessor, so an element whose kind cannot be read
            // falls to the default branch.
            switch (codeElement.GetKindSafe())
            {
                // A namespace maps to the assembly target.
                case vsCMElement.vsCMElementNamespace:
                    return MulticastTargets.Assembly;

                case vsCMElement.vsCMElementClass:
                    return MulticastTargets.Class;

                case vsCMElement.vsCMElementStruct:
                    return MulticastTargets.Struct;

                case vsCMElement.vsCMElementEnum:
                    return MulticastTargets.Enum;

                case vsCMElement.vsCMElementDelegate:
                    return MulticastTargets.Delegate;

                case vsCMElement.vsCMElementInterface:
                    return MulticastTargets.Interface;

                case vsCMElement.vsCMElementFunction:
                    {
                        // A function element is cast to CodeFunction2 to read its function kind;
                        // the cast assumes the code model supplies that interface.
                        CodeFunction2 function = (CodeFunction2)codeElement;
                        vsCMFunction functionKind = function.GetFunctionKindSafe();
                        // Constructors are split by IsShared into static and instance
                        // constructors; every other function kind, including destructors and
                        // operators, maps to Method.
                        if (functionKind == vsCMFunction.vsCMFunctionConstructor)
                        {
                            if (function.IsShared)
                            {
                                return MulticastTargets.StaticConstructor;
                            }

                            return MulticastTargets.InstanceConstructor;
                        }

                        return MulticastTargets.Method;
                    }

                case vsCMElement.vsCMElementParameter:
                    return MulticastTargets.Parameter;

                case vsCMElement.vsCMElementProperty:
                    return MulticastTargets.Property;

                case vsCMElement.vsCMElementEvent:
                    return MulticastTargets.Event;

                case vsCMElement.vsCMElementVariable:
                    return MulticastTargets.Field;

                // Unmapped kinds yield no target bits, so they match no target filter.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Compares <see cref="MulticastAttributes"/> with a given <see cref="CodeElement"/>'s visibility,  modifiers to find out
        /// if <see cref="CodeElement"/> meets the given <see cref="MulticastAttributes"/> criteria.
        /// </summary>
        /// <param name="acceptableAttributes"><see cref="MulticastAttributes"/> indicating which visibility,  modifiers, method kind are acceptable.</param>
        /// <param name="codeElement">Code element for which to analyze attributes.</param>
        /// <returns>True if the acceptable attributes are similar to the code element's attributes.</returns>
        public static bool CompareAttributes(
          MulticastAttributes acceptableAttributes, CodeElement codeElement)
        {
            // Each kind is cast to the interface for that element before its modifiers are
            // compared.
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementFunction:
                    return CompareMethodAttributes(acceptableAttributes, (CodeFunction)codeElement);

                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementStruct:
                case vsCMElement.vsCMElementDelegate:
                    return CompareTypeAttributes(acceptableAttributes, (CodeType)codeElement);

                case vsCMElement.vsCMElementProperty:
                    return ComparePropertyAttributes(acceptableAttributes, (CodeProperty)codeElement);

                case vsCMElement.vsCMElementEvent:
                    return CompareEventAttributes(acceptableAttributes, (CodeEvent)codeElement);

                case vsCMElement.vsCMElementVariable:
                    return CompareFieldAttributes(acceptableAttributes, (CodeVariable)codeElement);

                // Kinds not listed, including parameters, are not filtered by attributes here and
                // always match.
                default:
        return true;
    }
}

        /// <summary>
        /// Comparing MulticastAttributes flags and vsCMAccess flags of the toCompareTo method.
        /// Check if they meet the requirements.
        /// </summary>
        /// <param name="acceptableAttributes">The attributes to compare with.</param>
        /// <param name="candidateMethod">method element to compare.</param>
        /// <returns><b>true</b> if visibility flags are the same as the method's one.</returns>
        public static bool CompareMethodAttributes(
          MulticastAttributes acceptableAttributes, CodeFunction candidateMethod)
        {
            // All sets every bit in every group, so no check can fail and the element matches at
            // once.
            if (acceptableAttributes == MulticastAttributes.All)
            {
                return true;
            }

            vsCMAccess access = candidateMethod.Access;

            // Access, static-ness and abstraction must each be allowed by at least one flag of
            // their group; a group with no bit set rejects every method.
            if (CompareAccess(acceptableAttributes, access) &&
                ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateMethod.IsShared ||
                 (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateMethod.IsShared) &&
                ((acceptableAttributes & MulticastAttributes.Abstract) != 0 && candidateMethod.MustImplement ||
                 (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && !candidateMethod.MustImplement))
            {
                    return true;
            }

            return false;
            }

        /// <summary>
        /// Comparing MulticastAttributes flags and vsCMAccess flags of the toCompareTo method.
        /// Check if they meet the requirements.
        /// </summary>
        /// <param name="acceptableAttributes">Attributes to compare.</param>
        /// <param name="candidateVisibility">Visibility of the method to compare.</param>
        /// <returns><b>true</b> if visibility flags are the same as the method's one.</returns>
        private static bool CompareAccess(MulticastAttributes acceptableAttributes, vsCMAccess candidateVisibility)
        {
            // Only the five access levels listed map to a flag; any other access value never
            // matches.
            if ((acceptableAttributes & MulticastAttributes.Public) != 0 && candidateVisibility == vsCMAccess.vsCMAccessPublic ||
                (acceptableAttributes & MulticastAttributes.Internal) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProject ||
                (acceptableAttributes & MulticastAttributes.Protected) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProtected ||
                (acceptableAttributes & MulticastAttributes.InternalOrProtected) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProjectOrProtected ||
                (acceptableAttributes & MulticastAttributes.Private) != 0 && candidateVisibility == vsCMAccess.vsCMAccessPrivate)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Comparing MulticastAttributes flags and (vsCMAccess, vsCMModifierFlags) flags of a field.
        /// </summary>
        /// <param name="acceptableAttributes">The attributes to compare with.</param>
        /// <param name="candidateField">field element to compare.</param>
        /// <returns><b>true</b> if flags are the same as the method's one.</returns>
        public static bool CompareFieldAttributes(
          MulticastAttributes acceptableAttributes, CodeVariable candidateField)
        {
            if (acceptableAttributes == MulticastAttributes.All)
        {
                return true;
            }

            vsCMAccess access = candidateField.Access;

            // A field must first pass access and static-ness before literality is checked.
            if (CompareAccess(acceptableAttributes, access) &&
                ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateField.IsShared ||
                 (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateField.IsShared))
            {
                // The Literal and NonLiteral flags are matched against the constant state of the
                // field.
                bool isInitOnly = candidateField.IsConstant;
                if ((acceptableAttributes & MulticastAttributes.Literal) != 0 && isInitOnly ||
                    (acceptableAttributes & MulticastAttributes.NonLiteral) != 0 && !isInitOnly)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares <see cref="MulticastAttributes"/> state with both <see cref="CodeFunction"/> visibility and modifiers.
        /// </summary>
        /// <param name="acceptableAttributes"><see cref="MulticastAttributes"/> representing currently acceptable method visibility,  modifiers and parameter attributes.</param>
        /// <param name="candidateParameter">Candidate parameter to check.</param>
        /// <returns>True if method parameter matches <see cref="MulticastAttributes"/> criteria.</returns>
        public static bool CompareParameterAttributes(
          MulticastAttributes acceptableAttributes, CodeParameter2 candidateParameter)
        {
            // Every parameter kind is accepted only when all AnyParameter bits are present; a
            // partial set falls through to the individual checks.
            if ((acceptableAttributes & MulticastAttributes.AnyParameter) == MulticastAttributes.AnyParameter)
            {
                return true;
            }

            // A parameter counts as In only when neither of the two bits tested by the Out and Ref
            // checks below is set (6 is 4 | 2), so In, Out and Ref are tried in turn and the first
            // enabled flag that fits wins.
            if ((acceptableAttributes & MulticastAttributes.InParameter) != 0 && ((int) candidateParameter.ParameterKind & 6) == 0)
            {
                return true;
            }

            if ((acceptableAttributes & MulticastAttributes.OutParameter) != 0 && ((int) candidateParameter.ParameterKind & 4) == 4)
            {
                return true;
            }

            if ((acceptableAttributes & MulticastAttributes.RefParameter) != 0 && ((int) candidateParameter.ParameterKind & 2) == 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Comparing MulticastAttributes flags and vsCMModifierFlags flags of the toCompareTo type.
        /// Check if they meet the requirements.
        /// </summary>
        /// <param name="acceptableAttributes">The attributes to compare with.</param>
        /// <param name="candidateType">Type element to compare.</param>
        /// <returns><b>true</b> if member attribute flags are the same as the one in codeType.</returns>
        public static bool CompareTypeAttributes(
          MulticastAttributes acceptableAttributes, CodeType candidateType)
        {
            // With every flag accepted, the type matches without reading its access or kind.
            if (acceptableAttributes == MulticastAttributes.All)
        {
                return true;
            }

            // Access is checked before the kind switch, so a type with unmatched access returns
            // false even when its kind is not supported.
            if (CompareAccess(acceptableAttributes, candidateType.Access))
            {
                bool isShared;
                // Only classes can be static here; structs, enums and delegates always count as
                // instance types and so need the Instance flag to match.
                switch (candidateType.Kind)
                {
                    case vsCMElement.vsCMElementClass:
                        isShared = ((CodeClass2)candidateType).IsShared;
                        break;

                    case vsCMElement.vsCMElementStruct:
                    case vsCMElement.vsCMElementEnum:
                        isShared = false;
                        break;

                    case vsCMElement.vsCMElementDelegate:
                        isShared = false;
                        break;

                    // Any other kind, such as an interface, is rejected here, so callers must pass
                    // only the kinds listed above.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(candidateType));
                }

                if ((acceptableAttributes & MulticastAttributes.Static) != 0 && isShared ||
                    (acceptableAttributes & MulticastAttributes.Instance) != 0 && !isShared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Comparing MulticastAttributes flags and vsCMModifierFlags flags of the toCompareTo event.
        /// Check if they meet the requirements.
        /// </summary>
        /// <param name="acceptableAttributes">The attributes to compare with.</param>
        /// <param name="candidateEvent">Event element to compare.</param>
        /// <returns><b>true</b> if acceptable attributes are the same as the property's one.</returns>
        public static bool CompareEventAttributes(
          MulticastAttributes acceptableAttributes, CodeEvent candidateEvent)
        {
            vsCMAccess access = candidateEvent.Access;

            // Access and static-ness are checked first, then abstraction, then virtuality; a
            // failure at any stage returns false.
            if (CompareAccess(acceptableAttributes, access) &&
                ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateEvent.IsShared ||
                 (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateEvent.IsShared))
            {
                // OverrideKind is a flag set, so each kind is tested by masking rather than by
                // equality.
                bool isAbstract = (candidateEvent.OverrideKind & vsCMOverrideKind.vsCMOverrideKindAbstract) != 0;
                if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 && isAbstract ||
                    (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && !isAbstract)
                {
                    // An event counts as virtual only when it is virtual or an override and not
                    // sealed, so a sealed override matches NonVirtual.
                    bool isVirtual = (candidateEvent.OverrideKind & (vsCMOverrideKind.vsCMOverrideKindVirtual | vsCMOverrideKind.vsCMOverrideKindOverride)) != 0 &&
                                     (candidateEvent.OverrideKind & vsCMOverrideKind.vsCMOverrideKindSealed) == 0;
                    if ((acceptableAttributes & MulticastAttributes.Virtual) != 0 && isVirtual ||
                        (acceptableAttributes & MulticastAttributes.NonVirtual) != 0 && !isVirtual)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Comparing MulticastAttributes flags and vsCMModifierFlags flags of the toCompareTo property.
        /// Check if they meet the requirements.
        /// </summary>
        /// <param name="acceptableAttributes">The attributes to compare with.</param>
        /// <param name="candidateProperty">Property element to compare.</param>
        /// <returns><b>true</b> if acceptable attributes are the same as the property's one.</returns>
        public static bool ComparePropertyAttributes(
          MulticastAttributes acceptableAttributes, CodeProperty candidateProperty)
        {
            // A property is judged by its getter, or by its setter when it has no getter, so the
            // accessors' own modifiers stand in for the property's.
            CodeFunction accessor = candidateProperty.Getter ?? candidateProperty.Setter;

            // With no accessor there is nothing to read access or modifiers from, so the property
            // never matches.
            if (accessor == null)
            {
                return false;
            }

            return CompareMethodAttributes(acceptableAttributes, accessor);
            }

        #endregion
    }
}
namespace PostSharp.VisualStudio.Services.QuickAction
{
    
    /// <summary>
    /// Encapsulates a category of quick actions.
    /// </summary>
    [Immutable]
    public class QuickActionCategory
    {
        /// <summary>
        /// The architecture category.
        /// </summary>
        public static readonly QuickActionCategory Architecture;

        /// <summary>
        /// The threading category.
        /// </summary>
        public static readonly QuickActionCategory Threading;

        /// <summary>
        /// The caching category.
        /// </summary>
        public static readonly QuickActionCategory Caching;

        /// <summary>
        /// The diagnostics category.
        /// </summary>
        public static readonly QuickActionCategory Diagnostics;

        /// <summary>
        /// The model category.
        /// </summary>
        public static readonly QuickActionCategory Domain;

        /// <summary>
        /// The contracts category.
        /// </summary>
        public static readonly QuickActionCategory Contracts;

        /// <summary>
        /// The general category.
        /// </summary>
        public static readonly QuickActionCategory General;

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the caption.
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// Each category is created once here; because the constructor is protected, outside code
        /// can only use these instances or subclasses.
        /// </summary>
        static QuickActionCategory()
        {
                        Architecture = new QuickActionCategory("Architecture", "Architecture");
            Threading = new QuickActionCategory("Threading", "Threading");
            Caching = new QuickActionCategory("Caching", "Caching");
            Diagnostics = new QuickActionCategory("Diagnostics", "Diagnostics");
            // The Domain field is named "Model" in both its name and caption.
            Domain = new QuickActionCategory("Model", "Model");
            Contracts = new QuickActionCategory("Contracts", "Contracts");
            General = new QuickActionCategory("General", "General");
        }

        /// <summary>
        /// Initializes a new <see cref="QuickActionCategory"/>.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="caption">The caption.</param>
        protected QuickActionCategory(string name, string caption)
        {
                        this.Caption = caption;
                        this.Name = name;
        }
    }
}

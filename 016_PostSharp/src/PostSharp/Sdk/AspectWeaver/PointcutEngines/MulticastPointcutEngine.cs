/*
 * Selects members of the target type with filters read from the pointcut annotation: kinds of
 * member (Targets), attribute flags (Attributes) and a name pattern (MemberName). Initialize reads
 * those named arguments and gets a per-module Assets holding the attribute comparer.
 * EvaluatePointcut first checks the filters against what the weaver allows and replaces empty
 * filters with the allowed sets. It then yields methods, fields, properties and events, in that
 * order, that pass both the attribute comparer and the name pattern.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    internal class MulticastPointcutEngine : IPointcutEngine
    {
        #region Fields

        /// <summary>
        /// Filters taken from the annotation. EvaluatePointcut replaces None with the valid sets,
        /// and the replacement persists.
        /// </summary>
        private MulticastTargets targets;
        private MulticastAttributes targetAttributes;
        /// <summary>
        /// Stays null when no MemberName was given; no name filtering is done then.
        /// </summary>
        private Regex memberNameRegex;

        private IAnnotationInstance selectorAnnotation;
        private MulticastTargets validTargets;
        private MulticastAttributes validAttributes;

        private Assets assets;

        #endregion

        #region Initialization

        public void Initialize(AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            // Obtained from the module cache through a factory, so one comparer can serve engines
            // on the same module.
            this.assets = aspectWeaver.Module.Cache.GetItem<Assets>(() => new Assets(aspectWeaver.Module));
            this.selectorAnnotation = pointcutAnnotation;

            string memberName;
            
            memberName = pointcutAnnotation.Value.NamedArguments.GetRuntimeValue<string>("MemberName");
            this.targets = pointcutAnnotation.Value.NamedArguments.GetRuntimeValue<MulticastTargets>(
                    "Targets");
            this.validTargets = validTargets;
            this.validAttributes = validAttributes;
            this.targetAttributes = MulticastAttributeTask.OverrideMulticastAttribute(
                    validAttributes,
                    pointcutAnnotation.Value.NamedArguments.GetRuntimeValue<MulticastAttributes>(
                        "Attributes"));

            // The name pattern is compiled only when MemberName is present.
            if ( memberName != null )
                this.memberNameRegex = MulticastAttributeTask.GetRegex(
                        memberName,
                        "MemberName",
                        pointcutAnnotation.Value,
                        pointcutAnnotation.TargetElement);
        }

      #endregion

        public IEnumerable<MetadataDeclaration> EvaluatePointcut(AspectWeaverInstance aspectWeaverInstance)
        {
            // The cast requires the target element to be a type definition; otherwise
            // InvalidCastException is thrown.
            TypeDefDeclaration targetType = (TypeDefDeclaration)aspectWeaverInstance.TargetElement;

            if (this.targets != MulticastTargets.None)
            {
                // Example: Targets = Field | Method with valid targets Method leaves Field, so
                // PS0119 is reported and nothing is yielded.
                MulticastTargets unauthorizedTargets = this.targets & ~this.validTargets;
                if (unauthorizedTargets != MulticastTargets.None)
                {
                    CoreMessageSource.Instance.Write(
                            SeverityType.Error,
                            "PS0119",
                            this.selectorAnnotation.TargetElement,
                            unauthorizedTargets.ToString());
                    yield break;
                }
            }
            else
            {
                // This writes the field, so later evaluations see the valid targets and skip the
                // check above.
                this.targets = this.validTargets;
            }

            if (this.targetAttributes != MulticastAttributes.None)
            {
                // Same check for attributes: any flag outside validAttributes reports PS0120 and
                // nothing is yielded.
                MulticastAttributes unauthorizedTargetAttributes = this.targetAttributes & ~this.validAttributes;
                if (unauthorizedTargetAttributes != MulticastAttributes.None)
                {
                    CoreMessageSource.Instance.Write(
                            SeverityType.Error,
                            "PS0120",
                            this.selectorAnnotation.TargetElement,
                            unauthorizedTargetAttributes.ToString());
                    yield break;
                }
            }
            else
            {
                this.targetAttributes = this.validAttributes;
            }

            // Constructors are told apart by their metadata names ".ctor" and ".cctor". Example:
            // with only InstanceConstructor, ".ctor" passes, while ".cctor" and ordinary methods
            // are skipped.
            if ((this.targets & (MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor)) != 0)
            {
                foreach (MethodDefDeclaration method in targetType.Methods)
                {
                    if (!this.assets.MulticastAttributesComparer.CompareMethodAttributes(this.targetAttributes, method))
                        continue;

                    if (method.Name == "." + "ctor" && (this.targets & MulticastTargets.InstanceConstructor) == 0)
                        continue;

                    if (method.Name == "." + "cctor" && (this.targets & MulticastTargets.StaticConstructor) == 0)
                        continue;

                    if (method.Name != "." + "ctor" && method.Name != "." + "cctor" && (this.targets & MulticastTargets.Method) == 0)
                        continue;

                    // The pattern is applied to metadata names, so a constructor passes only if
                    // ".ctor" or ".cctor" matches it.
                    if (this.memberNameRegex != null && !this.memberNameRegex.IsMatch(method.Name))
                        continue;

                    yield return method;
                }
            }

            if ((this.targets & MulticastTargets.Field) != 0)
            {
                foreach (FieldDefDeclaration field in targetType.Fields)
                {
                    if (!this.assets.MulticastAttributesComparer.CompareFieldAttributes(this.targetAttributes, field))
                        continue;

                    if (this.memberNameRegex != null && !this.memberNameRegex.IsMatch(field.Name))
                        continue;

                    yield return field;
                }
            }

            if ((this.targets & MulticastTargets.NamedProperty) != 0)
            {
                foreach (PropertyDeclaration property in targetType.Properties)
                {
                    if (!this.assets.MulticastAttributesComparer.ComparePropertyAttributes(this.targetAttributes, property))
                        continue;

                    if (this.memberNameRegex != null && !this.memberNameRegex.IsMatch(property.Name))
                        continue;

                    yield return property;
                }
            }

            if ((this.targets & MulticastTargets.Event) != 0)
            {
                foreach (EventDeclaration eventDeclaration in targetType.Events)
                {
                    if (!this.assets.MulticastAttributesComparer.CompareEventAttributes(this.targetAttributes, eventDeclaration))
                        continue;

                    if (this.memberNameRegex != null && !this.memberNameRegex.IsMatch(eventDeclaration.Name))
                        continue;

                    yield return eventDeclaration;
                }
            }
        }

        /// <summary>
        /// Per-module holder for the comparer that the attribute filters use.
        /// </summary>
        private class Assets
        {
            public readonly MulticastAttributesComparer MulticastAttributesComparer;

            public Assets(ModuleDeclaration module)
            {
                this.MulticastAttributesComparer = new MulticastAttributesComparer(module);
            }
        }
    }
}

/*
 * Picks advice targets through pointcut engines, keeps only the targets that are allowed, and
 * hands each one to a subclass to transform. Initialize walks the custom attributes on the master
 * advice's target element, keeps an engine for each attribute derived from Pointcut that the
 * plug-in manager resolves and that accepts initialization, and notes whether any advice sits on
 * an instance member. ProvideTransformations evaluates the kept engines in order, checks each
 * match against the allowed target kinds and multicast attributes using a comparer held in the
 * module cache, keeps the first match per declaration, skips methods named InitializeAspects, and
 * calls the abstract per-match overload. Initialize must run before evaluation, because it fills
 * the engine list and the instance flag.
 */
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class PointcutAwareAdviceGroup : AdviceGroup
    {
        /// <summary>
        /// Engines in the order their attributes appear on the master advice's target element;
        /// EvaluatePointcuts queries them in this order, so when two engines match the same
        /// declaration, the earlier engine's match is the one kept.
        /// </summary>
        private readonly List<IPointcutEngine> pointcutEngines = new List<IPointcutEngine>();
        /// <summary>
        /// Target kinds this group accepts; ValidateTarget tests each match's declaration kind
        /// against these flags.
        /// </summary>
        private readonly MulticastTargets validTargets;
        /// <summary>
        /// Multicast attributes a target must satisfy, stored after normalization in the
        /// constructor.
        /// </summary>
        private readonly MulticastAttributes validTargetsAttributes;
        /// <summary>
        /// Holder taken from the module cache, so the attributes comparer is built around this
        /// group's module.
        /// </summary>
        private MulticastComparerHolder cache;
        /// <summary>
        /// Set by Initialize when at least one advice is on a non-static member; ValidateTarget
        /// reads it to reject static targets for instance-scoped aspects.
        /// </summary>
        private bool targetMustBeInstance = false;

        protected PointcutAwareAdviceGroup(AdviceWeaver parent, MulticastTargets validTargets,
                                           MulticastAttributes validTargetsAttributes)
            : base(parent)
        {
            ModuleDeclaration module = parent.AspectWeaver.Module;
            // Asks the module cache for a holder and supplies a factory that builds one around
            // this module if the cache has none.
            this.cache = module.Cache.GetItem( () => new MulticastComparerHolder( module ) );
            this.validTargets = validTargets;
            // The given attributes are passed through StronglyConstrainedAttributes together with
            // MulticastAttributes.All before they are stored; this stored value is what
            // EvaluatePointcuts later passes to ValidateTarget.
            this.validTargetsAttributes = MulticastAttributeTask.StronglyConstrainedAttributes(
                MulticastAttributes.All, validTargetsAttributes );
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Initialize pointcut providers.
            foreach (CustomAttributeDeclaration customAttribute in this.MasterAdvice.TargetElement.CustomAttributes)
            {
                // The attribute's type comes from the declaring type of its constructor, so
                // derived pointcut attribute types are recognized as well.
                ITypeSignature attributeType = customAttribute.Constructor.DeclaringType;

                // The Pointcut type is looked up in the attribute type's own module, so the
                // assignability test compares types within a single module.
                if (attributeType.IsAssignableTo(attributeType.Module.FindType(typeof(Pointcut))))
                {
                    IPointcutEngine pointcutEngine =
                        this.AdviceWeaver.AspectWeaver.AspectWeaverTask.PlugInManager.GetSelectionEngine( attributeType.GetTypeDefinition() );

                    // An attribute derived from Pointcut with no registered engine is reported as
                    // LA0048 and skipped; the loop continues with the remaining attributes.
                    if (pointcutEngine == null)
                    {
                        SdkMessages.Messages.Write(
                            attributeType.GetTypeDefinition(),
                            SeverityType.Error,
                            "LA0048",
                            attributeType, this.MasterAdvice.TargetElement
                            );
                    }
                    else if (pointcutEngine.Initialize(this.AdviceWeaver.AspectWeaver, customAttribute, this.MasterAdvice, this.validTargets,
                                                       this.validTargetsAttributes))
                    {
                        // Only engines whose Initialize returned true are kept; an engine that
                        // returns false is dropped here without any message.
                        this.pointcutEngines.Add(pointcutEngine);
                    }
                }
            }

            // Check if we have an advice that can't be static.
            foreach (var adviceInfo in this.Advices)
            {
                // Advice annotations whose target is not an IMember never set the flag.
                IMember memberAsMember = adviceInfo.Annotation.TargetElement as IMember;

                if (memberAsMember != null && !memberAsMember.IsStatic)
                {
                    this.targetMustBeInstance = true;
                    // One instance member is enough to require instance targets, so the scan stops
                    // at the first one.
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true or false and writes at most one error. The instance-scope check runs first,
        /// then the declaration kind is matched by type test, then the multicast attributes are
        /// compared for that kind. A declaration that is none of a method, field, property, event
        /// or parameter passes unchecked.
        /// </summary>
        protected virtual bool ValidateTarget(AspectWeaverInstance aspectWeaverInstance,
                                              MetadataDeclaration target, MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            // A static member is rejected with LA0107 only when the advices need an instance and
            // this aspect instance is instance-scoped; other cases continue to the kind checks.
            if ( this.targetMustBeInstance && aspectWeaverInstance.IsInstanceScoped )
            {
                IMember member = target as IMember;
                if ( member != null && member.IsStatic )
                {
                    SdkMessages.Messages.Write(
                        (IMetadataDeclaration) member,
                        SeverityType.Error,
                        "LA0107", aspectWeaverInstance.AspectWeaver.GetAspectDisplayName(), target
                        );
                    return false;
                }
            }

            MethodDefDeclaration targetAsMethod = target as MethodDefDeclaration;
            if (targetAsMethod != null)
            {
                // ".ctor" and ".cctor" are the CLI names of instance and static constructors, so
                // all other method names fall under MulticastTargets.Method. For example, a
                // ".cctor" target is rejected with LA0146 "static constructors" when validTargets
                // lacks StaticConstructor, even if Method is set.
                switch (targetAsMethod.Name)
                {
                    case ".ctor":
                        if ((validTargets & MulticastTargets.InstanceConstructor) == 0)
                        {
                            SdkMessages.Messages.Write(
                                this.MasterAdvice.TargetElement,
                                SeverityType.Error,
                                "LA0146", this.MasterAdvice.TargetElement, target, "instance constructors");
                            return false;
                        }
                        break;

                    case ".cctor":
                        if ((validTargets & MulticastTargets.StaticConstructor) == 0)
                        {
                            SdkMessages.Messages.Write(
                                this.MasterAdvice.TargetElement,
                                SeverityType.Error,
                                "LA0146", this.MasterAdvice.TargetElement, target, "static constructors");
                            return false;
                        }
                        break;

                    default:
                        if ((validTargets & MulticastTargets.Method) == 0)
                        {
                            SdkMessages.Messages.Write(
                                this.MasterAdvice.TargetElement,
                                SeverityType.Error,
                                "LA0146", this.MasterAdvice.TargetElement, target, "methods");
                            return false;
                        }
                        break;
                }

                // The attribute check for methods runs only after the kind check has passed; a
                // mismatch is reported as LA0147.
                if (!this.cache.AttributesComparer.CompareMethodAttributes(validAttributes, targetAsMethod, true).IsSuccessful)
                {
                    SdkMessages.Messages.Write(
                        this.MasterAdvice.TargetElement,
                        SeverityType.Error,
                        "LA0147", this.MasterAdvice.TargetElement, target);

                    return false;
                }
            }
            else
            {
                FieldDefDeclaration targetAsField = target as FieldDefDeclaration;

                if (targetAsField != null)
                {
                    if ((validTargets & MulticastTargets.Field) == 0)
                    {
                        SdkMessages.Messages.Write(
                            this.MasterAdvice.TargetElement,
                            SeverityType.Error,
                            "LA0146", this.MasterAdvice.TargetElement, target, "fields");
                        return false;
                    }

                    // Fields, properties, events and parameters follow the same pattern as
                    // methods: first the kind flag (LA0146), then the kind-specific attribute
                    // comparison (LA0147).
                    if (!this.cache.AttributesComparer.CompareFieldAttributes(validAttributes, targetAsField).IsSuccessful)
                    {
                        SdkMessages.Messages.Write(
                            this.MasterAdvice.TargetElement,
                            SeverityType.Error,
                            "LA0147", this.MasterAdvice.TargetElement, target);
                        return false;
                    }
                }
                else
                {
                    PropertyDeclaration targetAsProperty = target as PropertyDeclaration;

                    if (targetAsProperty != null)
                    {
                        if ((validTargets & MulticastTargets.Property) == 0)
                        {
                            SdkMessages.Messages.Write(
                                this.MasterAdvice.TargetElement,
                                SeverityType.Error,
                                "LA0146", this.MasterAdvice.TargetElement, target, "properties");
                            return false;
                        }

                        if (!this.cache.AttributesComparer.ComparePropertyAttributes(validAttributes, targetAsProperty).IsSuccessful)
                        {
                            SdkMessages.Messages.Write(
                                this.MasterAdvice.TargetElement,
                                SeverityType.Error,
                                "LA0147", this.MasterAdvice.TargetElement, target);
                            return false;
                        }
                    }
                    else
                    {
                        EventDeclaration targetAsEvent = target as EventDeclaration;

                        if (targetAsEvent != null)
                        {
                            if ((validTargets & MulticastTargets.Event) == 0)
                            {
                                SdkMessages.Messages.Write(
                                    this.MasterAdvice.TargetElement,
                                    SeverityType.Error,
                                    "LA0146", this.MasterAdvice.TargetElement, target, "events");
                                return false;
                            }

                            if (!this.cache.AttributesComparer.CompareEventAttributes(validAttributes, targetAsEvent).IsSuccessful)
                            {
                                SdkMessages.Messages.Write(
                                    this.MasterAdvice.TargetElement,
                                    SeverityType.Error,
                                    "LA0147", this.MasterAdvice.TargetElement, target);
                                return false;
                            }
                        }
                        else
                        {
                            ParameterDeclaration targetAsParameter = target as ParameterDeclaration;
                            if (targetAsParameter != null)
                            {
                                // Parameters and return values share the Parameter flag, which is
                                // why the message names both.
                                if ((validTargets & MulticastTargets.Parameter) == 0)
                                {
                                    SdkMessages.Messages.Write(
                                        this.MasterAdvice.TargetElement,
                                        SeverityType.Error,
                                        "LA0146", this.MasterAdvice.TargetElement, target, "parameters or return values");
                                    return false;
                                }

                                if (!this.cache.AttributesComparer.CompareParameterAttributes(validAttributes, targetAsParameter).IsSuccessful)
                                {
                                    SdkMessages.Messages.Write(
                                        this.MasterAdvice.TargetElement,
                                        SeverityType.Error,
                                        "LA0147", this.MasterAdvice.TargetElement, target);
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // Reached when every check that applied to the declaration's kind has passed, or when
            // the kind is not one of those tested.
            return true;
        }

        /// <summary>
        /// With no engines, LA0049 is reported and an empty list is returned. Otherwise every
        /// engine's matches are gathered into a list, keeping only valid targets that have not been
        /// seen before. For example, if engines A and B both match method M, only A's match is
        /// kept.
        /// </summary>
        protected virtual IEnumerable<PointcutMatch> EvaluatePointcuts(AspectWeaverInstance aspectWeaverInstance)
        {
            Set<MetadataDeclaration> targets = new Set<MetadataDeclaration>();
            List<PointcutMatch> candidates = new List<PointcutMatch>();

            if (this.pointcutEngines.Count == 0)
            {
                SdkMessages.Messages.Write(
                    this.MasterAdvice.TargetElement,
                    SeverityType.Error,
                    "LA0049", this.MasterAdvice.TargetElement);
            }
            else
            {
                foreach (IPointcutEngine pointcutEngine in this.pointcutEngines)
                {
                    foreach (PointcutMatch match in pointcutEngine.EvaluatePointcut(aspectWeaverInstance))
                    {
                        // Because && short-circuits, a target is added to the seen set only after
                        // it validates. A later match for the same target is therefore validated
                        // again before AddIfAbsent rejects it.
                        if( this.ValidateTarget(aspectWeaverInstance, match.TargetDeclaration, this.validTargets, this.validTargetsAttributes) &&
                            targets.AddIfAbsent(match.TargetDeclaration) )
                            candidates.Add(match);
                    }
                }
            }
            // The list is built completely before it is returned, so every engine has been
            // evaluated and every error written before any transformation is provided.
            return candidates;
        }

        public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
        {
            foreach (PointcutMatch target in this.EvaluatePointcuts(aspectWeaverInstance))
            {
                // The name test applies to any IMethod match, so every method called
                // InitializeAspects is skipped, whatever type declares it.
                IMethod targetAsMethod = target.TargetDeclaration as IMethod;

                // Hack to avoid module initializers.
                if (targetAsMethod != null && targetAsMethod.Name == "InitializeAspects") continue;
                
                // Hands each remaining match to the subclass's overload, one call per distinct
                // valid target.
                ProvideTransformations(aspectWeaverInstance, target, adder);
            }
        }

        /// <summary>
        /// Implemented by subclasses to add the transformations for a single match that has already
        /// been validated and de-duplicated.
        /// </summary>
        protected abstract void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                                              PointcutMatch pointcutMatch,
                                              AspectWeaverTransformationAdder adder);

        /// <summary>
        /// Gets what the master advice asks for when a target cannot be advised.
        /// </summary>
        protected UnsupportedTargetAction GetUnsupportedTargetAction()
        {
            return this.MasterAdvice.Annotation.Value.NamedArguments.GetRuntimeValue<UnsupportedTargetAction>("UnsupportedTargetAction");
        }

        #region Caching

        /// <summary>
        /// Wraps the comparer so it can be stored in and fetched from the module cache through the
        /// factory passed in the constructor.
        /// </summary>
        private class MulticastComparerHolder
        {
            public readonly MulticastAttributesComparer AttributesComparer;

            public MulticastComparerHolder( ModuleDeclaration module )
            {
                // The comparer is built around the module it is given, which is the module of the
                // group that first asked the cache.
                this.AttributesComparer = new MulticastAttributesComparer( module );
            }
        }


        #endregion

    }
}

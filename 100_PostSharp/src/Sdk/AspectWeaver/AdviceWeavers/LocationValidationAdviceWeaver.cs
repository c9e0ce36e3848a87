/*
 * Validates and weaves location-validation advice, which checks values at fields, properties,
 * parameters and return values. The weaver obtains per-module type signatures for checking advice
 * method signatures, plus a SemanticAdvisingHelper. For each pointcut match, the group checks the
 * target and works out its value type and generic map. It then asks a
 * LocationValidationMethodResolver for the validate method fitting that type, feeding it
 * candidates through GetValidateMethods. Finally it adds a LocationValidationTransformation
 * instance on the member whose code changes: the declaring method for a parameter, the setter for
 * a property, or the field itself.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.LaosReflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Utilities;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers;

internal class LocationValidationAdviceWeaver : GroupingAdviceWeaver
{
    private Assets assets;
    private SemanticAdvisingHelper semanticAdvisingHelper;

    protected override AdviceGroup CreateAdviceGroup()
        => new LocationValidationAdviceGroup( this );

    protected override void Initialize()
    {
        base.Initialize();

        var module = this.AspectWeaver.Module;
        // Both helpers come from the module cache, which builds them with the given factory when
        // needed.
        this.assets = module.Cache.GetItem(() => new Assets(module));
        this.semanticAdvisingHelper = module.Cache.GetItem(() => new SemanticAdvisingHelper(module));

        if (!this.AspectWeaver.ImplementationMetricsDisabled)
        {
            CompilerUsage.UsedFeatures.Set.AddIfAbsent("LocationValidationAdvice");
        }
    }

    public override bool ValidateAdvice(
        AdviceInfo adviceInfo)
    {
        // Checks stop at the first failure and report one error: not a method (LA0084), wrong
        // signature (LA0085), not public (LA0087); only then do the base checks run.
        if (adviceInfo.Annotation.TargetElement is not MethodDefDeclaration methodDef)
        {
            AspectWeaverMessageSource.Instance.Write(
                adviceInfo.Annotation,
                SeverityType.Error,
                "LA0084",
                adviceInfo.Annotation.Value.Constructor.DeclaringType,
                adviceInfo.Annotation.TargetElement);
            return false;
        }

        // Expected shape: an Exception return and exactly four parameters whose second, third and
        // fourth are string, LocationKind and LocationValidationContext; the first parameter's
        // type is not checked here.
        if (methodDef.Parameters.Count != 4 ||
            !methodDef.ReturnParameter.ParameterType.Equals(this.assets.ExceptionType) ||
            !methodDef.Parameters[1].ParameterType.Equals(this.assets.StringType) ||
            !methodDef.Parameters[2].ParameterType.Equals(this.assets.LocationKindType) ||
            !methodDef.Parameters[3].ParameterType.Equals(this.assets.LocationValidationContextType))
        {
            AspectWeaverMessageSource.Instance.Write(
                adviceInfo.Annotation,
                SeverityType.Error,
                "LA0085",
                adviceInfo.Annotation.Value.Constructor.DeclaringType,
                adviceInfo.Annotation.TargetElement);
            return false;
        }

        if (methodDef.Visibility != Visibility.Public)
        {
            AspectWeaverMessageSource.Instance.Write(
                adviceInfo.Annotation,
                SeverityType.Error,
                "LA0087",
                adviceInfo.Annotation.Value.Constructor.DeclaringType,
                adviceInfo.Annotation.TargetElement);
            return false;
        }

        return base.ValidateAdvice(adviceInfo);
    }

    private class LocationValidationAdviceGroup : PointcutAwareAdviceGroup, ILocationValidationMethodEnumerator
    {
        private readonly LocationValidationAdviceWeaver parent;

        private LocationValidationTransformation validationTransformation;
        private LocationValidationMethodResolver locationValidationMethodResolver;

        /// <summary>
        /// Pointcuts of this group match properties, fields, parameters and return values.
        /// </summary>
        public LocationValidationAdviceGroup(LocationValidationAdviceWeaver parent) : base(parent,
            MulticastTargets.Property | MulticastTargets.Field | MulticastTargets.Parameter | MulticastTargets.ReturnValue,
            MulticastAttributes.Default)
        {
            this.parent = parent;
        }

        protected override void Initialize()
        {
            base.Initialize();

            // One transformation object serves the whole group and gets a new instance per match;
            // the resolver takes this group as its source of candidate validate methods.
            this.validationTransformation = new LocationValidationTransformation(this.AdviceWeaver.AspectWeaver);
            this.locationValidationMethodResolver = new LocationValidationMethodResolver(this);
        }

        protected override void ProvideTransformations(
            AspectWeaverInstance aspectWeaverInstance,
            PointcutMatch pointcutMatch,
            AspectWeaverTransformationAdder adder)
        {
            // Matches that fail are dropped after their error is reported; the out values carry
            // the value type, the chosen validate method and whether the state machine gets the
            // validation.
            if (!this.ValidateTargetElement(aspectWeaverInstance, pointcutMatch.TargetDeclaration,
                    out var valueType, out var validateMethodSpec, out var applyToStateMachine))
            {
                return;
            }

            IMetadataDeclaration target;

            // ValidateTargetElement succeeds only for parameters (return values included),
            // properties with a setter and non-const fields, so the default case only guards that
            // assumption.
            switch (pointcutMatch.TargetDeclaration)
            {
                case ParameterDeclaration parameter:
                    target = parameter.DeclaringMethod;
                    break;
                case PropertyDeclaration property:
                    target = property.Setter;
                    break;
                case FieldDefDeclaration _:
                    target = pointcutMatch.TargetDeclaration;
                    break;
                default:
                    throw new AssertionFailedException();
            }

            adder.Add(target, this.validationTransformation.CreateInstance(
                aspectWeaverInstance,
                pointcutMatch.TargetDeclaration,
                valueType,
                validateMethodSpec,
                applyToStateMachine,
                this.WeavingSymbolAttributes));
        }

        private bool ValidateTargetElement(
            AspectWeaverInstance aspectWeaverInstance,
            MetadataDeclaration target,
            out ITypeSignature valueType,
            out IMethod validateMethodSpec,
            out bool applyToStateMachine)
        {
            // Out values are reset first so every false return leaves them null or false; the
            // general target check then also excludes abstract members and literal fields.
            valueType = null;
            validateMethodSpec = null;
            applyToStateMachine = false;

            // Validate the target element.
            if (!this.ValidateTarget(aspectWeaverInstance, target,
                    MulticastTargets.Property | MulticastTargets.Field | MulticastTargets.Parameter | MulticastTargets.ReturnValue,
                    MulticastAttributes.NonAbstract | MulticastAttributes.NonLiteral))
            {
                return false;
            }

            GenericMap genericMap;

            switch (target.GetTokenType())
            {
                case TokenType.ParamDef:
                    var parameter = (ParameterDeclaration) target;

                    // An abstract method has no body to put the check in, so its parameters are
                    // rejected with LA0128.
                    if (parameter.DeclaringMethod.IsAbstract)
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            aspectWeaverInstance.TargetElement,
                            SeverityType.Error,
                            "LA0128",
                            target);

                        return false;
                    }

                    // For a method compiled as a state machine, the helper decides whether the
                    // argument validation goes into the state machine.
                    var stateMachineInfo = this.AdviceWeaver.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( parameter.DeclaringMethod );
                    applyToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine(
                        parameter.DeclaringMethod,
                        SemanticallyAdvisedMethodKinds.Argument,
                        stateMachineInfo);

                    if (applyToStateMachine)
                    {
                        // In that case a return-value target validates the async result type
                        // instead of the declared return type, and the method's generic context is
                        // combined with the map from the public method to MoveNext.
                        valueType = this.parent.AspectWeaver.CompilerAdapterService.GetParameterKind(parameter).IsReturn()
                            ? stateMachineInfo.AsyncResultType
                            : parameter.ParameterType;
                        genericMap = parameter.DeclaringMethod.GetGenericContext().Apply(stateMachineInfo.PublicToMoveNextGenericMap);
                    }
                    else
                    {
                        valueType = parameter.ParameterType;
                        genericMap = parameter.DeclaringMethod.GetGenericContext();
                    }

                    // By-reference types are stripped to the referenced type, so a ref int or out
                    // int parameter is validated as int.
                    if (valueType.IsByRef())
                    {
                        valueType = valueType.GetNakedType(
                            TypeNakingOptions.IgnoreManagedPointers | TypeNakingOptions.ForMethodSignatureMatching);
                    }

                    break;

                case TokenType.Property:
                    var property = (PropertyDeclaration) target;

                    // Without a setter there is no assignment to attach the check to, so the
                    // property is rejected with LA0158.
                    if (property.Setter == null)
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            target,
                            SeverityType.Error,
                            "LA0158",
                            target);
                        return false;
                    }

                    valueType = property.PropertyType;
                    genericMap = property.DeclaringType.GetGenericContext();
                    break;

                case TokenType.FieldDef:
                    var field = (FieldDefDeclaration) target;
                    
                    // Constant fields report LA0129 against the aspect's target element rather
                    // than the field.
                    if ( field.IsConst )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            aspectWeaverInstance.TargetElement,
                            SeverityType.Error,
                            "LA0129",
                            target );
                        return false;
                    }
                    
                    valueType = field.FieldType;
                    genericMap = field.DeclaringType.GetGenericContext();
                    break;

                // Any other token type reports LA0122 with the master advice's name.
                default:
                    AspectWeaverMessageSource.Instance.Write(
                        target,
                        SeverityType.Error,
                        "LA0122",
                        target,
                        MasterAdvice.AdviceName);
                    return false;
            }


            // Get the method.
            validateMethodSpec = this.locationValidationMethodResolver.GetValidateMethod(
                valueType,
                aspectWeaverInstance.AspectType,
                genericMap);

            // The resolver above received the unmapped value type plus the map; only now is the
            // type mapped, and the mapped type is what the error and the transformation receive.
            valueType = valueType.MapGenericArguments(genericMap);

            // No matching validate method for the value type means this location cannot be
            // validated by the aspect; LA0121 names the location, the mapped type and the aspect
            // type.
            if (validateMethodSpec == null)
            {
                AspectWeaverMessageSource.Instance.Write(
                    target,
                    SeverityType.Error,
                    "LA0121",
                    target,
                    valueType,
                    aspectWeaverInstance.AspectType);

                return false;
            }

            return true;
        }

        IEnumerable<(GenericMethodReference Method, int Priority)> ILocationValidationMethodEnumerator.GetValidateMethods()
        {
            // Every advice of the group is a candidate, its method bound to that advice's generic
            // context.
            foreach (var adviceInfo in this.Advices)
            {
                var method = new GenericMethodReference(
                    (MethodDefDeclaration) adviceInfo.TargetElement,
                    adviceInfo.GenericContext);

                var priorityArgument = adviceInfo.Annotation.Value.NamedArguments["Priority"];
                // Taken from the named Priority argument, else int.MaxValue: Priority = 10 yields
                // 10, no argument yields 2147483647.
                var priority = priorityArgument != null ? (int) priorityArgument.Value.GetRuntimeValue() : int.MaxValue;
                yield return (method, priority);
            }
        }
    }

    /// <summary>
    /// Framework type signatures looked up in the module, used by ValidateAdvice to check the
    /// advice method's return and parameter types.
    /// </summary>
    private class Assets
    {
        public readonly ITypeSignature ExceptionType;
        public readonly ITypeSignature LocationKindType;
        public readonly ITypeSignature StringType;
        public readonly ITypeSignature LocationValidationContextType;

        public Assets(ModuleDeclaration module)
        {
            this.ExceptionType = module.FindType(typeof(Exception), BindingOptions.Default);
            this.LocationKindType = module.FindType(typeof(LocationKind), BindingOptions.Default);
            this.StringType = module.FindType(typeof(string), BindingOptions.Default);
            this.LocationValidationContextType = module.FindType(typeof(LocationValidationContext), BindingOptions.Default);
        }
    }
}

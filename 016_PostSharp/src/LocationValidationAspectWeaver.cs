/*
 * Weaves validation aspects that sit on a field, property or parameter, so the aspect's
 * ValidateValue method is called with the location's value. Initialize runs once per weaver and
 * collects the aspect type's overrides of ValidateValue, one for each closed form of
 * ILocationValidationAspect<> that the aspect implements. For each aspect instance, Validate works
 * out the location's value type and asks GetValidateValueMethod for the closest matching override;
 * that answer is cached per (value type, aspect type) pair. ProvideAspectTransformations then uses
 * the type and method reference stored by Validate, so it relies on Validate having succeeded
 * first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Sdk.User.Metrics;


internal sealed class LocationValidationAspectWeaver : LocationLevelAspectWeaver
{
    #region Fields

    /// <summary>
    /// The key is (value type, aspect type) and the value is the chosen method. Null results are
    /// stored as well, so a missing or ambiguous match is not searched for again.
    /// </summary>
    private readonly ConcurrentDictionary<Tuple<ITypeSignature, ITypeSignature>, IMethod> staticAnalysisDictionary =
        new ConcurrentDictionary<Tuple<ITypeSignature, ITypeSignature>, IMethod>();



    /// <summary>
    /// Filled by Initialize with one override per matching closed interface instance.
    /// GetValidateValueMethod scans all of these entries on every cache miss.
    /// </summary>
    private readonly List<GenericMethodReference> validateValueMethodReferences = new List<GenericMethodReference>();
    private ValidationAspectBindings bindings;
    private LocationAdviceTransformer locationAdviceTransformer;

    #endregion

    /// <summary>
    /// Passes a default configuration to the base class and allows multicasting to fields,
    /// parameters, properties and assemblies.
    /// </summary>
    public LocationValidationAspectWeaver() :
        base(
            new AspectConfigurationAttribute(),
            MulticastTargets.Field | MulticastTargets.Parameter | MulticastTargets.Property | MulticastTargets.Assembly)
    {
    }

    public override void PopulateLicenseRequirements(IList<LicenseRequirement> license)
    {
        base.PopulateLicenseRequirements(license);


        // Location validation is required on top of whatever the base weaver requires.
        license.Add(LicenseRequirement.LocationValidation);
    }

    #region Weaver Instances

    protected override AspectWeaverInstance CreateAspectWeaverInstance(AspectInstanceInfo aspectInstanceInfo)
    {
        return new LocationValidationInstance(this, aspectInstanceInfo);
    }

    /// <summary>
    /// Holds the per-aspect-instance state that Validate computes and ProvideAspectTransformations
    /// later uses.
    /// </summary>
    private class LocationValidationInstance : LocationLevelAspectWeaverInstance
    {
        private readonly AspectInstanceInfo aspectInstanceInfo;
        private IMethod validateValueMethodReference;
        private readonly LocationValidationAspectWeaver parent;
        /// <summary>
        /// The location's value type after managed pointers are stripped and generic arguments are
        /// mapped. It is set only by a successful Validate.
        /// </summary>
        private ITypeSignature type;

        public LocationValidationInstance(LocationValidationAspectWeaver parent, AspectInstanceInfo aspectInstanceInfo)
            : base(parent, aspectInstanceInfo)
        {
            this.parent = parent;
            this.aspectInstanceInfo = aspectInstanceInfo;
        }

        public override bool Validate()
        {
            if (!base.Validate())
            {
                return false;
            }

            // The token type decides which kind of location this is and where its value type and
            // generic context come from.
            TokenType targetElementType = this.aspectInstanceInfo.TargetElement.GetTokenType();



            GenericMap valueGenericContext;

            switch (targetElementType)
            {
                case TokenType.ParamDef:
                    ParameterDeclaration parameterDeclaration = (ParameterDeclaration) this.aspectInstanceInfo.TargetElement;
                    // An abstract method has no body, so there is nowhere to run a parameter
                    // check.
                    if (parameterDeclaration.DeclaringMethod.IsAbstract) 
                    {
                        SdkMessages.Messages.Write(
                            (MessageLocation)this.aspectInstanceInfo.TargetElement,
                            SeverityType.Error,
                            "LA0126",
                            new object[] { this.AspectType, this.aspectInstanceInfo.TargetElement } );
                        return false;
                    }
                    this.type = parameterDeclaration.ParameterType;


                    // For ref and out parameters the referenced type is validated, so a ref int is
                    // matched as int.
                    if (this.type.BelongsToClassification(TypeClassifications.ManagedPointer))
                    {
                        // Get the target type.
                        this.type = this.type.GetNakedType(TypeNakingOptions.IgnoreManagedPointers);
                    }

                    // Parameters take the generic context of their declaring method, while
                    // properties and fields take that of their declaring type.
                    valueGenericContext = parameterDeclaration.DeclaringMethod.GetGenericContext(GenericContextOptions.None);
                    break;

                case TokenType.Property:
                    PropertyDeclaration propertyDeclaration = (PropertyDeclaration) this.aspectInstanceInfo.TargetElement;

                    // The check is woven into the setter (see ProvideAspectTransformations), so a
                    // get-only property is rejected here.
                    if (propertyDeclaration.Setter == null) 
                    {
                        SdkMessages.Messages.Write(
                            (MessageLocation)this.aspectInstanceInfo.TargetElement,
                            SeverityType.Error,
                            "LA0136",
                            new object[] { this.AspectType, this.aspectInstanceInfo.TargetElement } );
                        return false;
                    }

                    this.type = propertyDeclaration.PropertyType;
                    valueGenericContext = propertyDeclaration.DeclaringType.GetGenericContext(GenericContextOptions.None);
                    break;

                case TokenType.FieldDef:
                    FieldDefDeclaration fieldDeclaration = (FieldDefDeclaration) this.aspectInstanceInfo.TargetElement;
                    if (fieldDeclaration.IsConst)
                    {
                        // Cannot handle constant fields.
                        SdkMessages.Messages.Write(
                            (MessageLocation)this.aspectInstanceInfo.TargetElement,
                            SeverityType.Error,
                            "LA0127",
                            new object[] { this.AspectType, this.aspectInstanceInfo.TargetElement } );
                        return false;
                    }

                    this.type = fieldDeclaration.FieldType;
                    valueGenericContext = fieldDeclaration.DeclaringType.GetGenericContext(GenericContextOptions.None);
                    break;
                default:
                    SdkMessages.Messages.Write(
                        (MessageLocation)this.aspectInstanceInfo.TargetElement,
                        SeverityType.Error,
                        "LA0120",
                        this.aspectInstanceInfo.TargetElement,
                        this.AspectType );
                    return false;
            }

            // Resolves generic parameters in the value type against the context chosen in the
            // switch above.
            this.type = this.type.MapGenericArguments(valueGenericContext);

            ITypeSignature interfaceType;

            // Despite its name, interfaceType receives the aspect's type. It comes from the live
            // aspect object when there is one; otherwise it comes from the type that declares the
            // aspect's constructor, with all wrappers stripped.
            if (this.aspectInstanceInfo.Aspect != null)
            {
                interfaceType = TargetElement.Module.FindType(this.aspectInstanceInfo.Aspect.GetType(), BindingOptions.RequireGenericInstance);
            }
            else
            {
                interfaceType = this.aspectInstanceInfo.AspectConstruction.Constructor.ParentType.GetNakedType(TypeNakingOptions.IgnoreAll);
            }

            // Null covers both cases: no override accepts the value type, or two overrides tie at
            // the best distance.
            IMethod validateValueMethod = this.parent.GetValidateValueMethod(this.type, interfaceType);
            if ( validateValueMethod == null )
            {
                SdkMessages.Messages.Write(
                    (MessageLocation)this.aspectInstanceInfo.TargetElement,
                    SeverityType.Error,
                    "LA0121",
                    this.aspectInstanceInfo.TargetElement,
                    this.type,
                    this.AspectType );
                return false;
            }

            // The method is translated into the target's module so it can be referenced from code
            // woven there.
            this.validateValueMethodReference = validateValueMethod.TranslateMethod(this.aspectInstanceInfo.TargetElement.Module);

            return true;
        }

        public override void ProvideAspectTransformations(AspectWeaverTransformationAdder transformationAdder)
        {
            // Picks where the transformation attaches: a parameter's declaring method, a
            // property's setter (Validate ensured it exists), or the field itself.
            IMetadataDeclaration adviceMethod = null;
            ParameterDeclaration parameterDeclaration = this.aspectInstanceInfo.TargetElement as ParameterDeclaration;
            if (parameterDeclaration != null)
            {
                adviceMethod = parameterDeclaration.DeclaringMethod;
            }
            else
            {
                PropertyDeclaration propertyDeclaration = this.aspectInstanceInfo.TargetElement as PropertyDeclaration;
                if (propertyDeclaration != null)
                {
                    adviceMethod = propertyDeclaration.Setter;
                }
                else if (this.aspectInstanceInfo.TargetElement is FieldDefDeclaration)
                {
                    adviceMethod = this.aspectInstanceInfo.TargetElement;
                }
                else
                {
                    // Validate and the base ValidateAspectInstance reject every other kind of
                    // target, so reaching this line breaks that invariant.
                    throw new AssertionFailedException();
                }
            }

            transformationAdder.Add(
                adviceMethod,
                this.parent.locationAdviceTransformer.CreateTransformation(this, this.aspectInstanceInfo.TargetElement, this.type,
                                                                           this.validateValueMethodReference,
                                                                           this.GetWeavingSymbolAttributes()));
        }
    }

    #endregion



    /// <summary>
    /// Chooses, from validateValueMethodReferences, the override whose first parameter is closest
    /// to the value type by assignment distance. A negative distance means the value type is not
    /// assignable to that parameter. A smaller distance replaces the current best, and an equal
    /// distance clears the result. For example, with candidates at distances 2 and 0, the 0 wins;
    /// with two candidates both at 1, the result becomes null.
    /// </summary>
    private IMethod GetValidateValueMethod(ITypeSignature _valueType, ITypeSignature _aspectInterfaceType)
    {
        IMethod result;
        // A cached null is returned as is, without searching again.
        if (this.staticAnalysisDictionary.TryGetValue(
            Tuple.Create( _valueType, _aspectInterfaceType ),
            out result))
        {
            return result;
        }
        
        int bestDistance = int.MaxValue;

        foreach (GenericMethodReference genericMethodReference in this.validateValueMethodReferences)
        {
            IMethod genericInstance = genericMethodReference.GetInstance(_aspectInterfaceType);
            // When the instance still refers to generic arguments, they are mapped through the
            // aspect type's generic context before the first parameter's type is read.
            ITypeSignature parameterType = genericInstance.ReferencesAnyGenericArgument() ?
                genericInstance.MapGenericArguments(_aspectInterfaceType.GetGenericContext(GenericContextOptions.None)).GetParameterType(0) :
                genericInstance.GetParameterType(0);
            int assignmentDistance = _valueType.GetAssignmentDistance(parameterType);
            if (assignmentDistance >= 0)
            {
                if ( result != null )
                {
                    if ( bestDistance < assignmentDistance )
                    {
                        continue;
                    } 
                    
                    if ( bestDistance == assignmentDistance )
                    {
                        result = null;
                        continue;
                    }
                }

                bestDistance = assignmentDistance;
                result = genericInstance;
            }
        }

        // TryAdd does not overwrite an entry that is already present, but this call still returns
        // the result it just computed.
        this.staticAnalysisDictionary.TryAdd(Tuple.Create(_valueType, _aspectInterfaceType), result);

        return result;
    }



    #region Initialization

    protected override void Initialize()
    {
        base.Initialize();

        // The bindings are cached per module, so the interface and its method are resolved only
        // once and then shared.
        this.bindings = this.Module.Cache.GetItem( () => new ValidationAspectBindings( this.Module ) );

        this.locationAdviceTransformer = new LocationAdviceTransformer(this);

        Set<ITypeSignature> interfaces = this.AspectType.GetInterfacesRecursive();
        foreach (ITypeSignature interfaceInstance in interfaces)
        {
            // Only closed instances of ILocationValidationAspect<> are kept. An aspect
            // implementing the interface for both string and int adds two references.
            GenericTypeInstanceTypeSignature genericTypeInstanceTypeSignature = interfaceInstance.GetNakedType(TypeNakingOptions.IgnoreAll) as GenericTypeInstanceTypeSignature;
            if (genericTypeInstanceTypeSignature == null ||
                !genericTypeInstanceTypeSignature.GenericDefinition.Equals(this.bindings.aspectInterfaceType))
            {
                continue;
            }

            // Closes ValidateValue over this interface instance's generic arguments, translated
            // into the module. FindOverride then locates the aspect type's own implementation of
            // it.
            IMethod method = this.bindings.validateValueMethod.GetGenericInstance(interfaceInstance.GetGenericContext(GenericContextOptions.None).Translate(Module));
            GenericMethodReference genericMethodReference = method.FindOverride(this.AspectType, true);

            this.validateValueMethodReferences.Add(genericMethodReference);
        }

        // Feature usage is recorded only for aspects that are not built in.
        if (!this.IsBuiltInAspect())
        {
            UsedFeatures.Set.AddIfAbsent("LocationValidationAspect");
        }
    }

    /// <summary>
    /// Resolves the open ILocationValidationAspect&lt;&gt; type and its ValidateValue method within
    /// one module.
    /// </summary>
    private sealed class ValidationAspectBindings
    {
        public readonly INamedType aspectInterfaceType;
        public readonly IGenericMethodDefinition validateValueMethod;

        public ValidationAspectBindings(ModuleDeclaration module)
        {
            this.aspectInterfaceType = (INamedType) module.FindType(typeof(ILocationValidationAspect<>), BindingOptions.Default);
            this.validateValueMethod = module.FindMethod(this.aspectInterfaceType, "ValidateValue");
        }
    }

    #endregion


}

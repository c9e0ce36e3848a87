/*
 * Generates the binding classes that woven code calls at run time for a declaration. ProxyWeaver
 * builds a singleton binding around the LocationBinding<> constructor. It then writes two getters
 * onto the binding type: one rebuilds the declaration identifier from a 64-bit constant, and one
 * returns a location-info object read from a static field. CreateAccessor can add a bodiless
 * GetValue or SetValue signature to the same type. BindingFactory runs the same singleton-building
 * step with a caller-supplied constructor and adds nothing else.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;

/// <summary>
/// Binding builder for one source declaration; the constructor is private, so instances come only
/// from the Create overloads.
/// </summary>
internal class ProxyWeaver : SingletonBindingBuilder
{
    /// <summary>
    /// Framework signatures used by the generated getters; the constructor requests them from the
    /// module cache instead of resolving them directly.
    /// </summary>
    private readonly ReflectionTypes reflectionTypes;
    /// <summary>
    /// Kept for get_LocationInfo, which asks it for the static field that holds the location-info
    /// object.
    /// </summary>
    private AspectWeaverInstance aspectWeaverInstance;

    private ProxyWeaver(AspectWeaverInstance aspectWeaverInstance)
    {
        this.aspectWeaverInstance = aspectWeaverInstance;

        ModuleDeclaration module = aspectWeaverInstance.AspectWeaver.Module;
        this.reflectionTypes = module.Cache.GetItem(() => new ReflectionTypes(module));
    }

    /// <summary>
    /// Takes the bindings container and the generic parameters of both the declaring type and the
    /// method being transformed from the context, then delegates to the explicit overload.
    /// </summary>
    public static ProxyWeaver Create(
        AspectWeaverInstance aspectWeaverInstance, 
        MethodBodyTransformationContext transformationContext, 
        string fieldName, 
        GenericMap genericMap, 
        IMember sourceDeclaration)
    {
        MethodDefDeclaration containingMethod = transformationContext.InstructionBlock.MethodBody.Method;

        return Create(
            aspectWeaverInstance,
            transformationContext.BindingsContainerType,
            containingMethod.DeclaringType.GenericParameters,
            containingMethod.GenericParameters,
            fieldName,
            genericMap,
            sourceDeclaration);
    }

    /// <summary>
    /// Builds the binding first, then adds the two getters. Both writers add methods to the type
    /// returned by GetBindingType, which they call only after BuildSingletonBinding has run.
    /// </summary>
    public static ProxyWeaver Create(
        AspectWeaverInstance aspectWeaverInstance,
        TypeDefDeclaration bindingsContainerType,
        IList<GenericParameterDeclaration> typeParameters,
        IList<GenericParameterDeclaration> methodParameters,
        string fieldName, 
        GenericMap genericMap, 
        IMember sourceDeclaration)
    {
        ModuleDeclaration module = bindingsContainerType.Module;

        // Open generic constructor of LocationBinding<>, requested from the module cache with a
        // lookup factory.
        IGenericMethodDefinition locationBindingConstructor =
            module.Cache.GetItem<IGenericMethodDefinition>(() => module.FindMethod(
                (INamedType) module.FindType(typeof (LocationBinding<>)), ".ctor"));

        ProxyWeaver synthetizer = new ProxyWeaver(aspectWeaverInstance);

        synthetizer.BuildSingletonBinding(bindingsContainerType, typeParameters, methodParameters, fieldName, locationBindingConstructor, genericMap);

        // One writer serves both getters: each attaches it to its own instruction sequence and
        // detaches it before the next one attaches.
        InstructionWriter writer = new InstructionWriter();
        try
        {
            synthetizer.WriteImplementation_get_DeclarationIdentifier(writer, sourceDeclaration);
            synthetizer.WriteImplementation_get_LocationInfo(writer, sourceDeclaration);
        }
        finally
        {
            writer?.Dispose();
        }

        return synthetizer;
    }

    /// <summary>
    /// Adds a GetValue signature for Getter and a SetValue signature otherwise, and returns it. If
    /// a method of that name already exists it returns null instead, so a repeated call adds
    /// nothing. No body is set here; the parameter list depends on whether the semantics is Setter.
    /// </summary>
    public MethodDefDeclaration CreateAccessor( MethodSemantics method, ITypeSignature fieldType )
    {
        TypeDefDeclaration targetDeclarationType = this.GetBindingType();
        string methodName = method == MethodSemantics.Getter ? "GetValue" : "SetValue";

        // If the method already exists, return.
        if (targetDeclarationType.Methods.GetOneByName(methodName) != null)
            return null;

        ModuleDeclaration module = targetDeclarationType.Module;
        // FamANDAssem (2) | Family (4) gives access bits 6, which is FamORAssem (protected
        // internal). Virtual with HideBySig makes the method overridable and hidden by name and
        // signature.
        MethodDefDeclaration setMethod = new MethodDefDeclaration
                                             {
                                                 Attributes =
                                                     MethodAttributes.FamANDAssem | MethodAttributes.Family
                                                     | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                                                 Name = methodName,
                                                 CallingConvention = CallingConvention.HasThis
                                             };
        targetDeclarationType.Methods.Add(setMethod);

        // Each ordinal matches the position at which the parameter is added: 0 and 1 are shared,
        // and the branches continue from 2.
        ParameterDeclaration instanceParameter = new ParameterDeclaration(
            0,
            "instance",
            new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
        setMethod.Parameters.Add(instanceParameter);


        ParameterDeclaration indexParameter = new ParameterDeclaration(
            1,
            "index",
            module.Cache.GetType(typeof(Arguments))
            );
        setMethod.Parameters.Add(indexParameter);

        ParameterDeclaration valueParameter;
        ParameterDeclaration argsParameter;
        // The setter puts value at ordinal 2, which moves aspectArgs to 3, and returns void. The
        // getter puts aspectArgs at 2 and returns the field type instead.
        if (method == MethodSemantics.Setter)
        {
            valueParameter = new ParameterDeclaration(
                2,
                "value",
                fieldType);
            setMethod.Parameters.Add(valueParameter);

            argsParameter  = new ParameterDeclaration(
                3,
                "aspectArgs",
                module.Cache.GetIntrinsic(IntrinsicType.Object));
            setMethod.Parameters.Add(argsParameter);

            setMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));
        }
        else
        {
            argsParameter = new ParameterDeclaration(
                2,
                "aspectArgs",
                module.Cache.GetIntrinsic(IntrinsicType.Object));
            setMethod.Parameters.Add(argsParameter);

            setMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(fieldType);
        }

        return setMethod;
    }

    /// <summary>
    /// Emits a body that loads the static field GetReflectionObject supplies for the source
    /// declaration and returns it. The member is cast to MetadataDeclaration, so any other kind of
    /// member throws InvalidCastException.
    /// </summary>
    private void WriteImplementation_get_LocationInfo(InstructionWriter writer, IMember sourceDeclaration)
    {
        // Create the method.
        MethodDefDeclaration method = new MethodDefDeclaration
        {
            Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
            Name = "get_LocationInfo",
            CallingConvention = CallingConvention.HasThis
        };

        // Add the method to the new type.
        this.GetBindingType().Methods.Add(method);

        method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.reflectionTypes.LocationInfoType);
        method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();

        // The whole body is one sequence appended to a fresh, empty root block.
        InstructionSequence sequence = method.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);

        writer.AttachInstructionSequence(sequence);

        writer.EmitInstructionField(
            OpCodeNumber.Ldsfld,
            this.aspectWeaverInstance.GetReflectionObject( ReflectionObjectBuilder.LocationInfo, (MetadataDeclaration) sourceDeclaration, sourceDeclaration.DeclaringType ) );


        writer.EmitInstruction(OpCodeNumber.Ret);

        // Finalizes writing.
        writer.DetachInstructionSequence();
    }

    /// <summary>
    /// Emits ldc.i8, newobj, ret. The identifier is computed now, at weave time, and baked in as a
    /// constant, so the run-time getter only constructs the object.
    /// </summary>
    private void WriteImplementation_get_DeclarationIdentifier(InstructionWriter writer, IMember sourceDeclaration)
    {
        // Create the method.
        MethodDefDeclaration method = new MethodDefDeclaration
        {
            Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
            Name = "get_DeclarationIdentifier",
            CallingConvention = CallingConvention.HasThis
        };

        // Add the method to the new type.
        this.GetBindingType().Methods.Add(method);

        method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.reflectionTypes.DeclarationIdentifierType);
        method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();

        InstructionSequence sequence = method.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);

        writer.AttachInstructionSequence(sequence);

        // Declaration identifier.
        writer.EmitInstructionInt64(OpCodeNumber.Ldc_I8, DeclarationIdentifierGenerator.GetDeclarationIdentifer(sourceDeclaration).Value);

        // newobj consumes the 64-bit constant pushed above as the DeclarationIdentifier
        // constructor's argument.
        writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.reflectionTypes.DeclarationIdentifierConstructor);


        writer.EmitInstruction(OpCodeNumber.Ret);

        // Finalizes writing.
        writer.DetachInstructionSequence();
    }


    /// <summary>
    /// Resolves framework types through the module being woven, so the generated code refers to
    /// them as that module sees them.
    /// </summary>
    private class ReflectionTypes
    {
        public readonly ITypeSignature LocationInfoType;
        public readonly ITypeSignature DeclarationIdentifierType;
        public readonly IGenericMethodDefinition DeclarationIdentifierConstructor;

        public ReflectionTypes(ModuleDeclaration module)
        {
            LocationInfoType = module.FindType( typeof(PostSharp.Reflection.LocationInfo) );
            DeclarationIdentifierType = module.FindType(typeof(PostSharp.Reflection.DeclarationIdentifier));
            DeclarationIdentifierConstructor =
                module.FindMethod((INamedType) module.FindType(typeof(PostSharp.Reflection.DeclarationIdentifier)), ".ctor", 1);
        }
    }
}

/// <summary>
/// Plain singleton binding around a caller-supplied delegate constructor, without ProxyWeaver's
/// getters or accessors.
/// </summary>
internal class BindingFactory : SingletonBindingBuilder
{
    /// <summary>
    /// Takes the container and the type and method generic parameters from the context, as
    /// ProxyWeaver's overload does, then delegates.
    /// </summary>
    public static SingletonBindingBuilder Create(
        MethodBodyTransformationContext transformationContext,
        string fieldName,
        IGenericMethodDefinition delegateConstructor,
        GenericMap genericMap)
    {
        MethodDefDeclaration containingMethod = transformationContext.InstructionBlock.MethodBody.Method;

        return Create(
            transformationContext.BindingsContainerType,
            containingMethod.DeclaringType.GenericParameters,
            containingMethod.GenericParameters,
            fieldName,
            delegateConstructor,
            genericMap);
    }


    public static SingletonBindingBuilder Create(
        TypeDefDeclaration bindingsContainerType,
        IList<GenericParameterDeclaration> typeParameters,
        IList<GenericParameterDeclaration> methodParameters,
        string fieldName,
        IGenericMethodDefinition delegateConstructor,
        GenericMap genericMap)
    {
        BindingFactory synthetizer = new BindingFactory();

        synthetizer.BuildSingletonBinding(bindingsContainerType, typeParameters, methodParameters, fieldName, delegateConstructor, genericMap);
        return synthetizer;
    }
}

/*
 * Generates, inside a consumer type, a nested sealed generic class that holds a single instance of
 * itself. BuildSingletonBinding creates the nested type, copies the consumer's type and method
 * generic parameters onto it, and sets its base to the type that declares a supplied constructor.
 * It then adds a static "singleton" field, a private constructor that chains to that base
 * constructor, and a static constructor that creates the instance and stores it in the field. It
 * also keeps two generic maps between the parameter spaces, and the four getters hand the results
 * back to a subclass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection;
using PostSharp.Sdk.Utilities;

internal class SingletonBindingBuilder
{
    private FieldDefDeclaration cctorSingletonField;
    private TypeDefDeclaration cctorTypeDef;

    private GenericMap cctorToThisGenericMap;
    private GenericMap cctorThisToAnonymousGenericMap;

    /// <summary>
    /// Protected, so only a subclass can create a builder. All getters return null until
    /// BuildSingletonBinding has run.
    /// </summary>
    protected SingletonBindingBuilder()
    {
    }

    public FieldDefDeclaration GetSingletonField()
    {
        return this.cctorSingletonField;
    }

    public TypeDefDeclaration GetBindingType()
    {
        return this.cctorTypeDef;
    }

    public GenericMap GetTypeGenericMap()
    {
        return this.cctorToThisGenericMap;
    }

    public GenericMap GetMethodGenericMap()
    {
        return this.cctorThisToAnonymousGenericMap;
    }

    /// <summary>
    /// Call this once per instance, because a second call overwrites all four fields. The ctor must
    /// take no parameters besides this, since the emitted constructor loads only argument 0 before
    /// calling it.
    /// </summary>
    protected void BuildSingletonBinding(
        TypeDefDeclaration consumerType,
        IList<GenericParameterDeclaration> typeGenericParameters,
        IList<GenericParameterDeclaration> methodGenericParameters,
        string nameSwizzle,
        IGenericMethodDefinition ctor,
        GenericMap consumerToAnonType )
    {
        InstructionWriter writer = new InstructionWriter();
        using ( writer )
        {
            ModuleDeclaration module = consumerType.Module;

            // For 2 type parameters and 1 method parameter: anonTypeArguments = type !0,!1;
            // methodArguments = type !2; allArguments = !0,!1 followed by method !!0.
            ITypeSignature[] anonTypeArguments = new ITypeSignature[typeGenericParameters.Count];
            ITypeSignature[] methodArguments = new ITypeSignature[methodGenericParameters.Count];
            ITypeSignature[] allArguments = new ITypeSignature[methodArguments.Length + anonTypeArguments.Length];
            int i;
            for ( i = 0; i < anonTypeArguments.Length; i++ )
            {
                anonTypeArguments[i] = module.Cache.GetGenericParameter( i, GenericParameterKind.Type );
                allArguments[i] = anonTypeArguments[i];
            }
            for ( i = 0; i < methodArguments.Length; i++ )
            {
                // Method generic parameters are numbered after the type parameters, matching the
                // ordinals they get on the nested type below.
                methodArguments[i] = module.Cache.GetGenericParameter( i + anonTypeArguments.Length, GenericParameterKind.Type );
                allArguments[i + anonTypeArguments.Length] = module.Cache.GetGenericParameter( i, GenericParameterKind.Method );
            }

            // Maps the consumer's type and method parameters onto the nested type's flat list of
            // type parameters.
            this.cctorToThisGenericMap = new GenericMap( module, anonTypeArguments, methodArguments );
            // Maps the nested type's parameters back to the consumer's type parameters followed by
            // its method parameters.
            this.cctorThisToAnonymousGenericMap = new GenericMap( module, allArguments, null );

            string nameBase = "Binding{0}";
            string name = DebuggerSpecialNames.GetDeclarationSpecialName(
                nameBase, nameSwizzle,
                DebuggerSpecialDeclarationKind.AnonymousMethodClosureClass );

            // The arity suffix follows the CLR convention for generic type names, e.g. 2 type and
            // 1 method parameter gives "`3".
            int arity = methodGenericParameters.Count + typeGenericParameters.Count;
            if ( arity > 0 )
                name += "`" + arity;

            // Asks the consumer's nested types for a name that does not clash with an existing
            // one.
            string nestedTypeName = consumerType.Types.GetUniqueName( name );

            // Create type def.
            this.cctorTypeDef = new TypeDefDeclaration();
            this.cctorTypeDef.Name = nestedTypeName;
            this.cctorTypeDef.Attributes = TypeAttributes.Public | TypeAttributes.NestedPublic |
                                           TypeAttributes.Sealed |
                                           TypeAttributes.BeforeFieldInit;
            consumerType.Types.Add( this.cctorTypeDef );
            // The type is added to the consumer before attributes and members are attached, so it
            // already belongs to the module.
            this.cctorTypeDef.AddCompilerGeneratedAttribute();

            // Create type arguments.
            foreach ( GenericParameterDeclaration parameter in typeGenericParameters )
            {
                GenericParameterDeclaration paramterClone = parameter.Clone( module );
                // Variance flags are cleared because the CLI allows variance only on interfaces
                // and delegates, not on a class.
                paramterClone.Attributes = paramterClone.Attributes & ~GenericParameterAttributes.VarianceMask;
                this.cctorTypeDef.GenericParameters.Add( paramterClone );

                // Constraints are cloned through the map so they refer to the nested type's own
                // parameters, not the consumer's.
                paramterClone.Constraints.AddRangeCloned( parameter.Constraints, cctorToThisGenericMap );
            }


            // Copy method generic parameters as type generic parameters.
            foreach ( GenericParameterDeclaration parameter in methodGenericParameters )
            {
                GenericParameterDeclaration ctorParameter = parameter.Clone( module );

                // The ordinal continues after the type parameters already added, and the kind
                // becomes Type, so method parameter 0 lands at position n.
                ctorParameter.Ordinal = this.cctorTypeDef.GenericParameters.Count;
                ctorParameter.Kind = GenericParameterKind.Type;
                this.cctorTypeDef.GenericParameters.Add( ctorParameter );

                ctorParameter.Constraints.AddRangeCloned( parameter.Constraints, cctorToThisGenericMap );
            }

            // Create a closed generic instance of the consumer type generic for usage as a base type.
            IGenericMethodInstance ctorInstance = ctor.GetGenericInstance(
                consumerToAnonType.Apply( this.cctorToThisGenericMap ) );

            this.cctorTypeDef.BaseType = ctorInstance.DeclaringType;


            // Create singleton field.
            {
                FieldDefDeclaration singletonField = new FieldDefDeclaration();
                singletonField.Attributes = FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.Static;
                singletonField.Name = "singleton";

                // The field's type is the nested type instantiated with its own parameters, as a
                // generic type's field type must be.
                singletonField.FieldType = this.cctorTypeDef.GetCanonicalGenericInstance();

                this.cctorSingletonField = singletonField;
                this.cctorTypeDef.Fields.Add( this.cctorSingletonField );
            }

            // Create constructor.
            MethodDefDeclaration ctorMethod;
            {
                ctorMethod = new MethodDefDeclaration();
                ctorMethod.Attributes = MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                                        MethodAttributes.RTSpecialName;
                ctorMethod.CallingConvention = CallingConvention.HasThis;
                ctorMethod.Name = ".ctor";
                this.cctorTypeDef.Methods.Add( ctorMethod );
                ctorMethod.AddDebuggerNonUserCodeAttribute();

                ctorMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(
                    module.Cache.GetIntrinsic( IntrinsicType.Void ) );

                ctorMethod.MethodBody = new MethodBodyDeclaration();
                ctorMethod.MethodBody.RootInstructionBlock = ctorMethod.MethodBody.CreateInstructionBlock();
                InstructionSequence ctorInstructionSequence = ctorMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(
                    null, NodePosition.After, null );

                // One writer is reused for both bodies: it is attached here and detached before
                // the static constructor attaches its own sequence.
                writer.AttachInstructionSequence( ctorInstructionSequence );

                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                // Only this is on the stack, so the base constructor is called with no further
                // arguments.
                writer.EmitInstructionMethod( OpCodeNumber.Call, ctorInstance );
                writer.EmitInstruction( OpCodeNumber.Ret );

                writer.DetachInstructionSequence();
            }

            // Create cctor.
            {
                // This must come after ctorMethod and the singleton field exist, because its body
                // refers to both.
                MethodDefDeclaration cctorMethod = new MethodDefDeclaration();
                cctorMethod.Attributes = MethodAttributes.Static | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                                         MethodAttributes.RTSpecialName;
                cctorMethod.Name = ".cctor";
                this.cctorTypeDef.Methods.Add( cctorMethod );
                cctorMethod.AddDebuggerNonUserCodeAttribute();

                cctorMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(
                    module.Cache.GetIntrinsic( IntrinsicType.Void ) );

                cctorMethod.MethodBody = new MethodBodyDeclaration();
                cctorMethod.MethodBody.RootInstructionBlock = cctorMethod.MethodBody.CreateInstructionBlock();
                InstructionSequence cctorInstructionSequence = cctorMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(
                    null, NodePosition.After, null );
                writer.AttachInstructionSequence( cctorInstructionSequence );

                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // Canonical instances are used because members of a generic type must be
                // referenced through an instantiation, here one over the type's own parameters.
                writer.EmitInstructionMethod(
                    OpCodeNumber.Newobj, ctorMethod.GetCanonicalGenericInstance() );
                writer.EmitInstructionField(
                    OpCodeNumber.Stsfld, this.cctorSingletonField.GetCanonicalGenericInstance() );
                // BeforeFieldInit on the type lets the runtime run this initializer at any time
                // before the singleton field is first read.
                writer.EmitInstruction( OpCodeNumber.Ret );

                writer.DetachInstructionSequence();
            }
        }
    }
}

/*
 * Builds a binding type whose base constructor is the open LocationBinding<> constructor, then
 * adds to it a DeclarationIdentifier getter and a LocationInfo getter. Callers enter through
 * either CreateLocationBindingType overload. The factory makes the builder, lets the base class
 * build the type, and emits both getters with one pooled InstructionWriter. CreateHandlerMethod
 * can then be called once per accessor semantic to add a GetValue or SetValue signature. The
 * LocationInfo getter only reads a private static field. That field's value is written by a nested
 * type-initialization client registered with the weaver's TypeInitializationManager.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Internals;
    using PostSharp.Reflection;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Collections;
    using PostSharp.Sdk.Extensibility;
    using PostSharp.Sdk.Extensibility.Tasks;

    internal class LocationBindingTypeBuilder : BindingTypeBuilder
    {
        /// <summary>
        /// LocationInfo and DeclarationIdentifier type and constructor references, fetched through
        /// the module cache with a factory that performs the lookups.
        /// </summary>
        private readonly Assets assets;
        private AspectWeaverInstance aspectWeaverInstance;

        /// <summary>
        /// Private, so builders come only from the static factories, which run the type build and
        /// the getter emission in the required order.
        /// </summary>
        private LocationBindingTypeBuilder(AspectWeaverInstance aspectWeaverInstance) 
        {
            this.aspectWeaverInstance = aspectWeaverInstance;

            ModuleDeclaration module = ( aspectWeaverInstance).AspectWeaver.Module;
            this.assets = module.Cache.GetItem(() => new Assets(module));
        }

        public static LocationBindingTypeBuilder CreateLocationBindingType(
            AspectWeaverInstance aspectWeaverInstance, 
            MethodBodyTransformationContext context, 
            string baseName,
            GenericMap  baseConstructorTypeArguments, 
            IMember member ) 
        {
            // Takes the generic parameters from the method whose body is being transformed and
            // from that method's declaring type, and puts the binding type in the context's
            // BindingsContainerType.
            MethodDefDeclaration method = context.InstructionBlock.MethodBody.Method;

            return CreateLocationBindingType(aspectWeaverInstance, context.BindingsContainerType,
                method.DeclaringType.GenericParameters, method.GenericParameters, baseName, baseConstructorTypeArguments, member);
        }

        public static LocationBindingTypeBuilder CreateLocationBindingType(
            AspectWeaverInstance aspectWeaverInstance,
            TypeDefDeclaration containerType,
            IList<GenericParameterDeclaration> typeGenericParameters,
            IList<GenericParameterDeclaration> methodGenericParameters, 
            string baseName,          
            GenericMap baseConstructorTypeArguments,
            IMember member)
        {
            ModuleDeclaration module = containerType.Module;

            // Finds the open LocationBinding<> constructor by the name ".ctor".
            // baseConstructorTypeArguments supplies the type arguments used with it.
            IGenericMethodDefinition locationBindingConstructor = module.Cache.GetItem(() => module.FindMethod(
                module.FindType( typeof(LocationBinding<>) ), ".ctor"));

            LocationBindingTypeBuilder builder = new LocationBindingTypeBuilder((aspectWeaverInstance));

            // This must run before the two getters, because they add fields and methods to
            // this.Type.
            builder.CreateBindingTypeImpl(containerType, typeGenericParameters, methodGenericParameters, baseName, locationBindingConstructor, baseConstructorTypeArguments);

            // The pooled writer is reused for both getters; each one attaches and detaches its own
            // sequence, so the writer is released only after both are done.
            using (InstructionWriter writer = InstructionWriter.GetInstance()) 
            {
                builder.CreateDeclarationIdentifierGetter(writer, member);
                builder.CreateLocationInfoGetter(writer, member);
            }

            return builder;
        }

        public MethodDefDeclaration CreateHandlerMethod(MethodSemantics semantic, ITypeSignature locationType)
        {
            TypeDefDeclaration containerType = this.Type;
            // Any semantic other than Getter gets the name SetValue. If that name already exists
            // on the type, null is returned, so a repeated call for the same semantic yields null
            // and callers must check for it.
            string methodName = semantic == MethodSemantics.Getter ? "GetValue" : "SetValue";
            if (containerType.Methods.GetOneByName(methodName) != null)
                return null;

            ModuleDeclaration module = this.Type.Module;
            // Family (4) | FamANDAssem (2) sets the member-access bits to 6, the same value as
            // MethodAttributes.Public. Only the signature is built here: no body is created, so
            // the caller has to supply it.
            MethodDefDeclaration method = new MethodDefDeclaration { Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.FamANDAssem, Name = methodName, CallingConvention = CallingConvention.HasThis };
            containerType.Methods.Add(method);
            // Ordinal 0 is a PointerTypeSignature over object, constructed with true as its second
            // argument.
            ParameterDeclaration pInstance = new ParameterDeclaration(0, "instance", new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
            method.Parameters.Add(pInstance);

            ParameterDeclaration pIndex = new ParameterDeclaration(1, "index", module.Cache.GetType(typeof(Arguments)));
            method.Parameters.Add(pIndex);

            // Setter layout: instance, index, value of locationType, aspectArgs, returning void.
            // Getter layout: instance, index, aspectArgs at ordinal 2, returning locationType.
            if (semantic == MethodSemantics.Setter)
            {
                ParameterDeclaration pValue = new ParameterDeclaration(2, "value", locationType);
                method.Parameters.Add(pValue);
                ParameterDeclaration pAspectArgs = new ParameterDeclaration(3, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
                method.Parameters.Add(pAspectArgs);
                method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));
            }
            else
            {
                ParameterDeclaration pAspectArgs = new ParameterDeclaration(2, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
                method.Parameters.Add(pAspectArgs);
                method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(locationType);
            }

            return method;
        }

        private void CreateLocationInfoGetter(InstructionWriter writer, IMember member)
        {
            // Static, so all instances of this binding type share one LocationInfo.
            FieldDefDeclaration locationInfoFieldDef = new FieldDefDeclaration { Name = "locationInfo", Attributes = FieldAttributes.Private | FieldAttributes.Static, FieldType = this.assets.LocationInfoType };
            this.Type.Fields.Add(locationInfoFieldDef);

            // The field gets its value from the static type initializer through this client, not
            // from the getter.
            this.aspectWeaverInstance.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(this.Type,
                new LocationInfoFieldInitializer(member, locationInfoFieldDef), TypeInitializationClientScopes.Static);

            // Uses the get_ name and the SpecialName flag of a property getter; no property
            // declaration is added here.
            MethodDefDeclaration getter = new MethodDefDeclaration { Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.SpecialName | MethodAttributes.FamANDAssem, Name = "get_LocationInfo", CallingConvention = CallingConvention.HasThis };
            this.Type.Methods.Add(getter);
            getter.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.assets.LocationInfoType);

            getter.MethodBody.RootInstructionBlock = getter.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = getter.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            writer.AttachInstructionSequence(sequence);
            // The body is just ldsfld; ret. The field is referenced through its canonical generic
            // instance, so the reference goes through the binding type's own generic parameters.
            writer.EmitInstructionField(OpCodeNumber.Ldsfld, locationInfoFieldDef.GetCanonicalGenericInstance());
            writer.EmitInstruction(OpCodeNumber.Ret);
            writer.DetachInstructionSequence();
        }

        private void CreateDeclarationIdentifierGetter(InstructionWriter writer, IMember member)
        {
            MethodDefDeclaration getter = new MethodDefDeclaration { Attributes = MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.SpecialName | MethodAttributes.FamANDAssem, Name = "get_DeclarationIdentifier", CallingConvention = CallingConvention.HasThis };
            this.Type.Methods.Add(getter);
            getter.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.assets.DeclarationIdentifierType);

            getter.MethodBody.RootInstructionBlock = getter.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = getter.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            writer.AttachInstructionSequence(sequence);
            // The identifier is computed at weave time and embedded as an Int64 constant. At run
            // time, each call builds a new DeclarationIdentifier from it with Newobj.
            writer.EmitInstructionInt64(OpCodeNumber.Ldc_I8, DeclarationIdentifierGenerator.GetDeclarationIdentifer(member).Value);
            writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.assets.DeclarationIdentifierConstructor);
            writer.EmitInstruction(OpCodeNumber.Ret);
            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Type-initialization client that fills the static locationInfo field. It reports no
        /// effects (HasEffect is false), no dependencies (null), commutative ordering, and support
        /// for beforefieldinit.
        /// </summary>
        private class LocationInfoFieldInitializer : ITypeInitializationClient, IAspectDependencyObject
        {
            private readonly IMember member;
            private readonly FieldDefDeclaration locationInfoFieldDef;

            public LocationInfoFieldInitializer( IMember member, FieldDefDeclaration locationInfoFieldDef)
            {
                this.member = member;
                this.locationInfoFieldDef = locationInfoFieldDef;
            }

            public bool HasEffect(string effect)
            {
                return false;
            }

            public IList<AspectDependency> Dependencies
            {
                get
                {
                    return null;
                }
            }

            public string GetDisplayName()
            {
                return "Initializing LocationInfo.";
            }

            public bool IsCommutative
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Appends one sequence to the block: it loads the runtime LocationInfo for the member
            /// and stores it with stsfld into the static field.
            /// </summary>
            public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
            {
                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(sequence);

                // The member is cast to MetadataDeclaration. Its declaring type is resolved to its
                // definition and passed as a canonical generic instance.
                ReflectionObjectBuilder.LocationInfo.EmitLoadRuntimeReflectionObject( (MetadataDeclaration) this.member, ( ((ITypeSignature)member.DeclaringType).GetTypeDefinition() ).GetCanonicalGenericInstance(), writer );

                writer.EmitInstructionField(OpCodeNumber.Stsfld, locationInfoFieldDef.GetCanonicalGenericInstance());
                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }
        }

        /// <summary>
        /// Module-level references that the getters and the field type need.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature LocationInfoType;
            public readonly ITypeSignature DeclarationIdentifierType;
            public readonly IGenericMethodDefinition DeclarationIdentifierConstructor;

            public Assets(ModuleDeclaration module)
            {
                this.LocationInfoType = module.FindType(typeof(LocationInfo));
                this.DeclarationIdentifierType = module.FindType(typeof(DeclarationIdentifier));
                // The constructor the getter calls with the single Int64 it pushes.
                this.DeclarationIdentifierConstructor = module.FindMethod(module.FindType(typeof(DeclarationIdentifier)), ".ctor", 1);
            }
        }
    }
}

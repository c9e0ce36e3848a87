/*
 * Generates a nested, sealed, compiler-generated binding class inside a container type, plus a
 * singleton instance, for a derived builder to fill in. CreateBindingTypeImpl gives the class the
 * given type parameters followed by the method's generic parameters turned into extra type
 * parameters. It derives the class from the declaring type of a given base constructor and adds a
 * private constructor that only calls that base constructor. It also adds a static constructor
 * that stores a new instance in a static singleton field. Two generic maps record how to move
 * between the original context and the binding type's parameters. Derived builders must call
 * CreateBindingTypeImpl before AddStaticConstructorSequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Implementation.DependencyAnalysis;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.DependencyAnalysis;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.ApiHelpers;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal class BindingTypeBuilder
    {
        /// <summary>
        /// Set by CreateBindingTypeImpl; AddStaticConstructorSequence dereferences it, so it must
        /// not be called earlier.
        /// </summary>
        private MethodDefDeclaration staticConstructor;

        /// <summary>
        /// Only derived builders can create instances.
        /// </summary>
        protected BindingTypeBuilder()
        {
        }

        /// <summary>
        /// Holds the single instance created in the static constructor; its type is the binding
        /// type closed on its own type parameters.
        /// </summary>
        public FieldDefDeclaration SingletonField { get; private set; }

        public TypeDefDeclaration Type { get; private set; }

        /// <summary>
        /// Maps the original context into the binding type: type parameter i stays type parameter
        /// i, and method parameter i becomes type parameter typeArity + i.
        /// </summary>
        public GenericMap CurrentToBindingGenericMap { get; private set; }

        /// <summary>
        /// Maps binding type parameters back to the original context: the first typeArity stay type
        /// parameters, the rest become method parameters 0, 1, and so on.
        /// </summary>
        public GenericMap BindingToCalledGenericMap { get; private set; }

        /// <summary>
        /// baseConstructorTypeArguments expresses the base constructor's generic arguments in the
        /// original context; they are rewritten below through CurrentToBindingGenericMap.
        /// </summary>
        protected void CreateBindingTypeImpl( TypeDefDeclaration containerType, 
                                              IList<GenericParameterDeclaration> typeGenericParameters,
                                              IList<GenericParameterDeclaration> methodGenericParameters, string baseName, 
                                              IGenericMethodDefinition baseConstructor, GenericMap baseConstructorTypeArguments )
        {
            // The one writer is attached to a single sequence at a time and detached before it is
            // attached to the next.
            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                ModuleDeclaration module = containerType.Module;

              

                // First, build mapping that map the context of the aspect type to the context of the binding type, and
                // from the binding type to the called constructor.
                var typeArity = typeGenericParameters.Count;
                var methodArity = methodGenericParameters.Count;
                var currentToBindingTypeArgs = new ITypeSignature[typeArity];
                var currentToBindingMethodArgs = new ITypeSignature[methodArity];
                // Example with one type parameter and two method parameters: current-to-binding
                // sends !0 to !0 and !!0, !!1 to !1, !2, while binding-to-called holds !0, !!0,
                // !!1, so binding parameter 2 goes back to method parameter 1.
                var bindingToCalledMethodArgs = new ITypeSignature[methodArity + typeArity];

                for ( var i = 0; i < currentToBindingTypeArgs.Length; i++ )
                {
                    currentToBindingTypeArgs[i] = module.Cache.GetGenericParameter( i, GenericParameterKind.Type );
                    bindingToCalledMethodArgs[i] = currentToBindingTypeArgs[i];
                }

                for ( var i = 0; i < currentToBindingMethodArgs.Length; i++ )
                {
                    currentToBindingMethodArgs[i] = module.Cache.GetGenericParameter( i + currentToBindingTypeArgs.Length, GenericParameterKind.Type );
                    bindingToCalledMethodArgs[i + currentToBindingTypeArgs.Length] = module.Cache.GetGenericParameter( i, GenericParameterKind.Method );
                }

                this.CurrentToBindingGenericMap = new GenericMap( module, currentToBindingTypeArgs, currentToBindingMethodArgs );
                // Only type arguments are given because the binding type has no method parameters
                // of its own.
                this.BindingToCalledGenericMap = new GenericMap( module, bindingToCalledMethodArgs, null );


                // Define the binding type.
                var bindingTypeName = DebuggerSpecialNames.GetDeclarationSpecialName(
                    "Binding{0}", baseName, DebuggerSpecialDeclarationKind.Other );
                var typeParameterCount = methodGenericParameters.Count + typeGenericParameters.Count;
                if ( typeParameterCount > 0 )
                {
                    // Appends the CLR generic arity suffix, e.g. `3 for one type and two method
                    // parameters.
                    bindingTypeName += "`" + typeParameterCount;
                }

                // Keeps the name from clashing with nested types already present in the container.
                string uniqueName = containerType.Types.GetUniqueName( bindingTypeName );
                // BeforeFieldInit lets the runtime run the static constructor at any point before
                // the singleton field is first accessed.
                this.Type = new TypeDefDeclaration
                {
                    Name = uniqueName,
                    Attributes = TypeAttributes.NestedPublic | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit |
                                 TypeAttributes.Public
                };
                containerType.Types.Add( this.Type );
                CompilerGeneratedAttributeHelper.AddAttributes( this.Type );

                // Copy type parameters of the aspect.
                foreach ( var genericParameter in typeGenericParameters )
                {
                    var clone = genericParameter.Clone( module );

                    // Make sure type parameters don't have the 'covariant' or 'contravariant' attributes.
                    clone.Attributes = clone.Attributes & ~GenericParameterAttributes.Contravariant &
                                       ~GenericParameterAttributes.Covariant;

                    this.Type.GenericParameters.Add( clone );
                    // Constraints are cloned through CurrentToBindingGenericMap so references to
                    // other generic parameters point at the binding type's parameters.
                    clone.Constraints.AddRangeCloned( genericParameter.Constraints, this.CurrentToBindingGenericMap );
                }

                // Copy parameters of the advice as a type parameters of the aspect.
                foreach ( var genericParameter in methodGenericParameters )
                {
                    var clone = genericParameter.Clone( module );
                    // Ordinal continues after the copied type parameters and Kind switches from
                    // method to type, matching the numbering in CurrentToBindingGenericMap.
                    clone.Ordinal = this.Type.GenericParameters.Count;
                    clone.Kind = GenericParameterKind.Type;
                    this.Type.GenericParameters.Add( clone );
                    clone.Constraints.AddRangeCloned( genericParameter.Constraints, this.CurrentToBindingGenericMap );
                }

                // Build the base type of the binding type.
                var currentToBaseCtx = baseConstructorTypeArguments.Apply( this.CurrentToBindingGenericMap );
                
                IMethod baseCtor = baseConstructor.GetGenericInstance( currentToBaseCtx );
                this.Type.BaseType = baseCtor.DeclaringType;

                // Create binding singleton.
                this.SingletonField = new FieldDefDeclaration
                {
                    Attributes = FieldAttributes.FamORAssem | FieldAttributes.Static,
                    Name = "singleton"
                };
                // Because the field type is the binding type closed on its own parameters, each
                // closed instantiation of the binding type gets its own singleton.
                this.SingletonField.FieldType =
                    GenericHelper.GetCanonicalGenericInstance( ((IGenericTypeDefinition) this.Type) );
                this.Type.Fields.Add( this.SingletonField );

                // Create constructor.
                MethodDefDeclaration constructor = new MethodDefDeclaration
                {
                    Attributes = MethodAttributes.Private | MethodAttributes.HideBySig |
                                 MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                    CallingConvention = CallingConvention.HasThis,
                    Name = ".ctor"
                };
                this.Type.Methods.Add( constructor );
                constructor.ReturnParameter =
                    ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                constructor.MethodBody = new MethodBodyDeclaration();
                constructor.MethodBody.RootInstructionBlock = constructor.MethodBody.CreateInstructionBlock();
                InstructionSequence constructorSequence =
                    constructor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                        NodePosition.After );
                writer.AttachInstructionSequence( constructorSequence );
                // A hidden sequence point keeps debuggers from stepping into this generated code.
                writer.EmitSymbolSequencePoint( PostSharp.Reflection.SymbolSequencePoint.Hidden );
                // Only this is pushed before the call, so the base constructor is expected to take
                // no other arguments.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionMethod( OpCodeNumber.Call, baseCtor );
                writer.EmitInstruction( OpCodeNumber.Ret );
                
                writer.DetachInstructionSequence();

                // Create static constructor.
                this.staticConstructor = new MethodDefDeclaration
                {
                    Attributes = MethodAttributes.Static | MethodAttributes.HideBySig |
                                 MethodAttributes.RTSpecialName | MethodAttributes.SpecialName,
                    Name = ".cctor"
                };
                this.Type.Methods.Add( this.staticConstructor );
                this.staticConstructor.ReturnParameter =
                    ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                this.staticConstructor.MethodBody = new MethodBodyDeclaration();
                this.staticConstructor.MethodBody.RootInstructionBlock =
                    this.staticConstructor.MethodBody.CreateInstructionBlock();
                InstructionSequence staticConstructorDummy =
                    this.staticConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence(
                        null, NodePosition.After );
                writer.AttachInstructionSequence( staticConstructorDummy );

                // We need at least an instruction so that PostSharp does not ignore the method.
                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();

                // Sequences from AddStaticConstructorSequence go before the dummy ret, so the
                // singleton assignment runs first and code added later by derived builders runs
                // after it, all before the return.
                InstructionSequence staticConstructorSequence = this.AddStaticConstructorSequence();
                writer.AttachInstructionSequence( staticConstructorSequence );
                writer.EmitSymbolSequencePoint( PostSharp.Reflection.SymbolSequencePoint.Hidden );
                // Newobj uses the constructor closed on the binding type's own parameters, and the
                // result goes straight into the singleton field.
                writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                              GenericHelper.GetCanonicalGenericInstance(
                                                  (IGenericMethodDefinition) constructor ) );
                writer.EmitInstructionField( OpCodeNumber.Stsfld,
                                             GenericHelper.GetCanonicalGenericInstance( this.SingletonField ) );
                writer.DetachInstructionSequence();
            }
        }


        /// <summary>
        /// Returns a new empty sequence placed just before the last sequence of the static
        /// constructor, which holds the final ret, so each call adds code after what earlier calls
        /// added and before the return.
        /// </summary>
        protected InstructionSequence AddStaticConstructorSequence()
        {
            return this.staticConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence(
                null, NodePosition.Before, this.staticConstructor.MethodBody.RootInstructionBlock.LastInstructionSequence );
        }
    }
}

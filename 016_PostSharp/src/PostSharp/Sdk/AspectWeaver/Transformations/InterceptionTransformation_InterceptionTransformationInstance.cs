/*
 * Provides the step that interception transformation instances use to create a binding class. The
 * class is a sealed nested class in the context's bindings container and is generic over both the
 * target method's declaring-type parameters and its method parameters. It derives from the type
 * that declares an instantiated base constructor, and its static constructor builds a static
 * singleton. CreateBindingType returns the new type with two generic maps that translate
 * signatures between the target method's context and the binding's. BindingTypeInfo carries that
 * result; RedirectInfo groups an instruction block, a leave target, a method mapping and a return
 * local.
 */
using System.Reflection;
using PostSharp.CodeWeaver;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceKinds;
using PostSharp.Sdk.AspectWeaver.HighLevelTransformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using System;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal abstract partial class InterceptionTransformation
    {
        #region InterceptionTransformationInstance

        protected abstract class InterceptionTransformationInstance : MethodBodyTransformationInstance
        {
            #region Constructors

            protected InterceptionTransformationInstance( InterceptionTransformation parent,
                                                          AspectWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// Builds and registers the binding class, its two constructors and its singleton field
            /// in one pass. The single InstructionWriter is attached to each constructor body in
            /// turn and detached before the next, then disposed on exit.
            /// </summary>
            protected BindingTypeInfo CreateBindingType( MethodBodyTransformationContext context,
                                                         string baseName, IGenericMethodDefinition baseConstructor,
                                                         GenericMap baseConstructorTypeArguments )
            {
                using ( InstructionWriter writer = new InstructionWriter() )
                {
                    #region Initialize
                    IMember member = (IMember) context.TargetElement;
                    ModuleDeclaration module = member.Module;
                    InstructionBlock instructionBlock = context.InstructionBlock;
                    MethodDefDeclaration currentMethod = instructionBlock.MethodBody.Method;
                    // The binding class gets one type parameter for each declaring-type parameter,
                    // followed by one for each method parameter, because a class can only declare
                    // type-level generic parameters.
                    ITypeSignature[] typeParameters =
                        new ITypeSignature[currentMethod.DeclaringType.GenericParameters.Count];
                    ITypeSignature[] methodParameters = new ITypeSignature[currentMethod.GenericParameters.Count];
                    ITypeSignature[] sumParameters = new ITypeSignature[methodParameters.Length + typeParameters.Length];
                    int i;
                    // For a declaring type with parameter T and a method with parameter U:
                    // typeParameters is [!0], methodParameters is [!1] and sumParameters is [!0,
                    // !!0].
                    for ( i = 0; i < typeParameters.Length; i++ )
                    {
                        typeParameters[i] = module.Cache.GetGenericParameter( i, GenericParameterKind.Type );
                        sumParameters[i] = typeParameters[i];
                    }
                    for ( i = 0; i < methodParameters.Length; i++ )
                    {
                        methodParameters[i] = module.Cache.GetGenericParameter( i + typeParameters.Length,
                                                                                GenericParameterKind.Type );
                        sumParameters[i + typeParameters.Length] = module.Cache.GetGenericParameter( i,
                                                                                                     GenericParameterKind.
                                                                                                             Method );
                    }

                    // In that example, currentToBindingGenericMap sends the method's T and U to
                    // the binding's !0 and !1, and bindingToCalledGenericMap sends the binding's
                    // !0 and !1 back to !0 and !!0 in the target method's context.
                    GenericMap currentToBindingGenericMap = new GenericMap( typeParameters, methodParameters );
                    GenericMap bindingToCalledGenericMap = new GenericMap( sumParameters, null );

                    #endregion

                    #region Define type name

                    // The name is formatted from the Binding{0} pattern and baseName as a debugger
                    // special name of the anonymous-method-closure kind.
                    const DebuggerSpecialDeclarationKind declarationKind = DebuggerSpecialDeclarationKind.
                                                                           AnonymousMethodClosureClass;
                    string typeName =
                            DebuggerSpecialNames.
                                    GetDeclarationSpecialName( "Binding{0}", baseName, declarationKind );

                    // Adds the CLI arity suffix for generic type names; for example, one type
                    // parameter plus one method parameter gives a name ending in `2.
                    int genericArgumentCount = currentMethod.GenericParameters.Count + currentMethod.DeclaringType.GenericParameters.Count;
                    if (genericArgumentCount > 0)
                    {
                        typeName += "`" + genericArgumentCount;
                    }
                    #endregion

                    #region Create class

                    // GetUniqueName keeps the name distinct from the container's existing nested
                    // types, so several bindings with the same base name can coexist.
                    string uniqueName = context.BindingsContainerType.Types.GetUniqueName( typeName );
                    TypeDefDeclaration bindingType = new TypeDefDeclaration
                                                         {
                                                             Name = uniqueName,
                                                             Attributes =
                                                                 TypeAttributes.NestedPublic |
                                                                 TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit
                                                         };
                    context.BindingsContainerType.Types.Add( bindingType );
                    this.AspectWeaver.AspectInfrastructureTask.WeavingHelper.AddCompilerGeneratedAttribute( bindingType.CustomAttributes );
                    // Declaring-type parameters are cloned with their ordinals unchanged. Their
                    // constraints are rewritten through currentToBindingGenericMap, so references
                    // to other parameters point at the binding's own parameters.
                    foreach ( GenericParameterDeclaration genericParameter in currentMethod.DeclaringType.GenericParameters )
                    {
                        GenericParameterDeclaration clonedParameter =
                            genericParameter.Clone( module );
                        bindingType.GenericParameters.Add( clonedParameter );
                        clonedParameter.Constraints.AddRangeCloned( genericParameter.Constraints,
                                                                    currentToBindingGenericMap );
                    }
                    foreach ( GenericParameterDeclaration genericParameter in currentMethod.GenericParameters )
                    {
                        GenericParameterDeclaration clonedMethodParameter =
                            genericParameter.Clone( module );
                        // Method parameters become type parameters numbered after the
                        // declaring-type ones, which is the same order currentToBindingGenericMap
                        // uses.
                        clonedMethodParameter.Ordinal = bindingType.GenericParameters.Count;
                        clonedMethodParameter.Kind = GenericParameterKind.Type;
                        bindingType.GenericParameters.Add( clonedMethodParameter );
                        clonedMethodParameter.Constraints.AddRangeCloned( genericParameter.Constraints,
                                                                          currentToBindingGenericMap );
                    }

                    #endregion

                    #region Create base constructor

                    // The base constructor's type arguments are expressed in the target method's
                    // context, so they are mapped into the binding's parameters before
                    // instantiation; the binding's base type is the type declaring that instance.
                    IMethod baseConstructorInstance =
                            baseConstructor.GetGenericInstance( baseConstructorTypeArguments.Apply( currentToBindingGenericMap ) );
                    bindingType.BaseType = baseConstructorInstance.DeclaringType;

                    #endregion

                    #region Create singleton and constructor

                    // The singleton field is typed as the binding instantiated with its own
                    // parameters, and a static field exists once for each closed instantiation, so
                    // each closed binding type holds its own instance.
                    FieldDefDeclaration singletonField = new FieldDefDeclaration
                                                             {
                                                                 Attributes =
                                                                     FieldAttributes.FamANDAssem |
                                                                     FieldAttributes.Family |
                                                                     FieldAttributes.Static,
                                                                 Name = "singleton",
                                                                 FieldType =
                                                                     GenericHelper.
                                                                             GetCanonicalGenericInstance( (IGenericTypeDefinition) bindingType )
                                                             };
                    bindingType.Fields.Add( singletonField );

                    // The private instance constructor only forwards to the base constructor; in
                    // this method, instances are created only by the static constructor below.
                    MethodDefDeclaration constructor = new MethodDefDeclaration
                                                           {
                                                               Attributes =
                                                                   MethodAttributes.Private | MethodAttributes.HideBySig
                                                                   | MethodAttributes.SpecialName |
                                                                   MethodAttributes.RTSpecialName,
                                                               CallingConvention = CallingConvention.HasThis,
                                                               Name = ".ctor",
                                                           };
                    bindingType.Methods.Add( constructor );
                    this.AspectWeaver.AspectInfrastructureTask.WeavingHelper.AddDebuggerNonUserCodeAttribute( 
                        constructor.CustomAttributes );
                    constructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                    constructor.MethodBody = new MethodBodyDeclaration();
                    constructor.MethodBody.RootInstructionBlock = constructor.MethodBody.CreateInstructionBlock();
                    InstructionSequence sequenceCtor = constructor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                             NodePosition.
                                                                                                                     After,
                                                                                                             null );
                    writer.AttachInstructionSequence( sequenceCtor );
                    // A hidden sequence point keeps debuggers from stepping into this generated
                    // body; the same is done for the static constructor.
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, baseConstructorInstance );
                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();

                    MethodDefDeclaration staticConstructor = new MethodDefDeclaration
                                                                 {
                                                                     Attributes =
                                                                         MethodAttributes.Static |
                                                                         MethodAttributes.HideBySig |
                                                                         MethodAttributes.SpecialName |
                                                                         MethodAttributes.RTSpecialName,
                                                                     Name = ".cctor"
                                                                 };
                    bindingType.Methods.Add( staticConstructor );
                    this.AspectWeaver.AspectInfrastructureTask.WeavingHelper.AddDebuggerNonUserCodeAttribute( 
                        staticConstructor.CustomAttributes );
                    staticConstructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                    staticConstructor.MethodBody = new MethodBodyDeclaration();
                    staticConstructor.MethodBody.RootInstructionBlock = staticConstructor.MethodBody.CreateInstructionBlock();
                    InstructionSequence sequenceStatic = staticConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                                   NodePosition.
                                                                                                                           After,
                                                                                                                   null );
                    writer.AttachInstructionSequence( sequenceStatic );
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
                    // Uses the canonical instances of the constructor and singleton field, so
                    // inside a generic binding the static constructor creates and stores an
                    // instance of its own instantiation.
                    writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                                  GenericHelper.GetCanonicalGenericInstance( (IGenericMethodDefinition) constructor ) );
                    writer.EmitInstructionField( OpCodeNumber.Stsfld, GenericHelper.GetCanonicalGenericInstance( singletonField ) );
                    writer.EmitInstruction( OpCodeNumber.Ret );
                    writer.DetachInstructionSequence();

                    #endregion

                    // Callers get the singleton to load, the type to add members to, and both
                    // generic maps for translating signatures in each direction.
                    return new BindingTypeInfo( singletonField, bindingType,
                                                currentToBindingGenericMap, bindingToCalledGenericMap );
                }
            }

            #endregion

            #region Internal Classes

            #region BindingTypeInfo

            /// <summary>
            /// Immutable result of CreateBindingType; its two maps point in opposite directions
            /// between the target method's context and the binding's.
            /// </summary>
            protected class BindingTypeInfo
            {
                #region Fields

                public readonly FieldDefDeclaration SingletonField;
                public readonly TypeDefDeclaration Type;
                public readonly GenericMap CurrentToBindingGenericMap;
                public readonly GenericMap BindingToCalledGenericMap;

                #endregion

                #region Constructors

                public BindingTypeInfo( FieldDefDeclaration singletonField,
                                        TypeDefDeclaration type, GenericMap currentToBindingGenericMap, GenericMap bindingToCalledGenericMap )
                {
                    SingletonField = singletonField;
                    Type = type;
                    CurrentToBindingGenericMap = currentToBindingGenericMap;
                    BindingToCalledGenericMap = bindingToCalledGenericMap;
                }

                #endregion
            }

            #endregion

            #region RedirectInfo

            /// <summary>
            /// Immutable holder for the four values its fields name; it stores them and performs no
            /// logic of its own.
            /// </summary>
            protected class RedirectInfo
            {
                #region Fields

                public readonly InstructionBlock InstructionBlock;
                public readonly InstructionSequence LeaveBranchTarget;
                public readonly MethodMapping MethodMapping;
                public readonly LocalVariableSymbol ReturnVariable;

                #endregion

                #region Constructors

                public RedirectInfo( InstructionBlock instructionBlock, InstructionSequence leaveBranchTarget,
                                     MethodMapping methodMapping, LocalVariableSymbol returnVariable )
                {
                    InstructionBlock = instructionBlock;
                    ReturnVariable = returnVariable;
                    MethodMapping = methodMapping;
                    LeaveBranchTarget = leaveBranchTarget;
                }

                #endregion
            }
            #endregion

            #endregion
        }
        #endregion
    }
}

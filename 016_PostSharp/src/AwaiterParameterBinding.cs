/*
 * Binds an advice parameter to an awaiter kept in a local variable of the woven method, which is
 * passed to entry or resume advice by reference. Validate accepts the binding only on
 * OnMethodEntryAdvice or OnMethodResumeAdvice, and only for a pointer parameter whose naked type
 * is assignable to ICriticalNotifyCompletion or INotifyCompletion. EmitLoadParameter defines the
 * local the first time and records it in the shared AwaiterState; later bindings with the same
 * state reuse that local. EmitLoadValue, EmitLoadValueAddress, EmitIsCompletedCall and
 * GetAwaiterType all read the stored local, so each needs EmitLoadParameter to have run first with
 * the same state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PostSharp;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

internal class AwaiterParameterBinding : AdviceParameterBinding
{
    private readonly AdviceTypeCache data;

    /// <summary>
    /// Type references looked up through the module and obtained via the module cache rather than
    /// rebuilt by every binding.
    /// </summary>
    private class AdviceTypeCache
    {
        public readonly ITypeSignature OnEntryAdviceType;
        public readonly ITypeSignature OnResumeAdviceType;
        public readonly ITypeSignature INotifyCompletionType;
        public readonly ITypeSignature ICriticalNotifyCompletionType;

        public AdviceTypeCache( ModuleDeclaration module )
        {
            this.OnEntryAdviceType = module.FindType( typeof(OnMethodEntryAdvice) );
            this.OnResumeAdviceType = module.FindType( typeof(OnMethodResumeAdvice) );
            this.INotifyCompletionType = module.FindType( typeof(INotifyCompletion) );
            // With DontThrowException this field can be null when the type is not found; Validate
            // then checks against INotifyCompletion alone.
            this.ICriticalNotifyCompletionType = module.FindType( typeof(ICriticalNotifyCompletion), BindingOptions.DontThrowException );
        }
    }

    internal AwaiterParameterBinding(StateBindingGroup parent, AdviceInfo adviceInfo,
        ParameterDeclaration parameter, AdviceParameterAttribute attribute)
        : base( parent, adviceInfo, parameter, attribute )
    {
        ModuleDeclaration module = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;
        this.data = module.Cache.GetItem( () => new AdviceTypeCache( module ) );
    }

    public override bool Validate()
    {
        // Both advice type references are translated into the advice type's module before
        // comparing; an advice of any other kind reports LA0151 on the target's parent member.
        if (
            !this.data.OnEntryAdviceType.TranslateType( this.AdviceInfo.AdviceType.Module ).Equals(
                this.AdviceInfo.AdviceType ) &&
            !this.data.OnResumeAdviceType.TranslateType( this.AdviceInfo.AdviceType.Module ).Equals(
                this.AdviceInfo.AdviceType ) )
        {
            SdkMessages.Messages.Write( MessageLocation.Of( this.AdviceInfo.TargetElement.ParentMember ),
                SeverityType.Error, "LA0151", this.AdviceInfo.TargetElement.ParentMember );
            return false;
        }

        // The awaiter must be taken by pointer, so the advice works on the method's local and not
        // on a copy.
        if (!this.Parameter.ParameterType.BelongsToClassification( TypeClassifications.Pointer ))
        {
            SdkMessages.Messages.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0152",
                this.AdviceInfo.TargetElement );
            return false;
        }

        ITypeSignature type = this.Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );
        // The check fails only when the type fits neither interface. For example, a type
        // implementing only INotifyCompletion fails the first test but passes the second.
        if ( ( ( this.data.ICriticalNotifyCompletionType == null || !type.IsAssignableTo( this.data.ICriticalNotifyCompletionType.TranslateType( type.Module ) ) ) &&
               !type.IsAssignableTo( this.data.INotifyCompletionType.TranslateType( type.Module ) ) ) )
        {
            SdkMessages.Messages.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0152",
                this.AdviceInfo.TargetElement );
            return false;
        }

        return base.Validate();
    }

    public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
    {
        AwaiterState localVariables = (AwaiterState) context.State;
        MethodBodyDeclaration methodBody = context.InstructionWriter.CurrentInstructionSequence.MethodBody;
        ITypeSignature awaiterType = this.Parameter.ParameterType.TranslateType( methodBody.Module ).GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

        // With no state, or no local yet, a new "awaiter" local is defined in the root block. When
        // the state is null the local is not remembered, so the helper methods below cannot use
        // it.
        if ( localVariables == null || localVariables.storage == null )
        {
            ILocalStorage awaiterVariable = context.MethodMappingWriter.MethodMapping.DefineLocalStorage( awaiterType,
                    methodBody.RootInstructionBlock, "awaiter", true );
            awaiterVariable.EmitLoadAddress( context.InstructionWriter );
            if (localVariables != null)
                localVariables.storage = awaiterVariable;

        }
        else
        {
           // Two bindings that share a state but declare different awaiter types raise the fatal
           // LA0153, which names both types.
           if (!localVariables.storage.Type.Equals(awaiterType))
            {
                SdkMessages.Messages.Write(MessageLocation.Of(this.Parameter), SeverityType.Fatal, "LA0153",
                    this.AdviceInfo.TargetElement, awaiterType, localVariables.storage.Type );
            }
           localVariables.storage.EmitLoadAddress( context.InstructionWriter );
        }
    }


    public void EmitLoadValue( InstructionWriter writer, object state )
    {
        ((AwaiterState)state).storage.EmitLoad( writer );
    }

    public void EmitLoadValueAddress( InstructionWriter writer, object state )
    {
        ((AwaiterState)state).storage.EmitLoadAddress( writer );
    }

    /// <summary>
    /// The getter is looked up by the name get_IsCompleted; Single throws if the type has none or
    /// more than one method by that name.
    /// </summary>
    public void EmitIsCompletedCall( InstructionWriter writer, object state )
    {
        ITypeSignature awaiterType = GetAwaiterType( state );
        IMethod getIsCompletedMethod;

        if ( !awaiterType.BelongsToClassification( TypeClassifications.GenericTypeInstance ) )
        {
            // For a non-generic awaiter, the getter comes straight from the type definition and is
            // translated into the module being written.
            IType awaiterTypeDefinition = ((ITypeSignature) (awaiterType as IType)).GetTypeDefinition();

            getIsCompletedMethod =
                awaiterTypeDefinition.Methods.GetByName( "get_IsCompleted" )
                    .Single()
                    .TranslateMethod( writer.MethodBody.Module );
        }
        else
        {
            // For a generic instance such as an awaiter of int, the getter is taken from the
            // generic definition and instantiated with the instance's generic map. The map is
            // translated into the definition's module, and the result into the writer's module.
            GenericTypeInstanceTypeSignature awaiterGenericTypeInstance =
                (GenericTypeInstanceTypeSignature)awaiterType;

            GenericMap genericMap = awaiterGenericTypeInstance.GetGenericContext( GenericContextOptions.None );
            MethodDefDeclaration getIsCompletedMethodDef =
                ((ITypeSignature) awaiterGenericTypeInstance.GenericDefinition).GetTypeDefinition()
                    .Methods.GetByName( "get_IsCompleted" )
                    .Single();

            getIsCompletedMethod = getIsCompletedMethodDef.GetGenericInstance( genericMap.Translate( getIsCompletedMethodDef.Module ) )
                .TranslateMethod( writer.MethodBody.Module );
        }

        // Emit the call:
        if ( awaiterType.BelongsToClassification( TypeClassifications.Struct ) )
        {
            // A struct awaiter is called through its address, so the getter runs on the local
            // itself; a reference type is loaded by value.
            this.EmitLoadValueAddress( writer, state );
        }
        else
        {
            this.EmitLoadValue( writer, state );
        }
        writer.EmitInstructionMethod( OpCodeNumber.Call, getIsCompletedMethod );
    }

    public ITypeSignature GetAwaiterType( object state )
    {
        return ((AwaiterState) state).storage.Type;
    }

    /// <summary>
    /// Per-group state shared by every binding and helper call; storage stays null until
    /// EmitLoadParameter defines the local.
    /// </summary>
    internal class AwaiterState
    {
        public ILocalStorage storage;
    }
}
